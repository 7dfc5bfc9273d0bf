/*
 * Holds the result of an impact fatigue measurement: the number of impacts until break, which
 * raises change notifications, and the total energy applied. It supplies its WPF control and no
 * result window. It is saved as XML under the "ImpactFatigue" prefix. The shared serializer
 * carries an attribute override on BaseMeasurement's "Method" member, so the stored method can be
 * read back as a MethodImpactFatigue.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Serialization;
using WELRORA.Lib;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU
{
    public class MeasurementImpactFatigue : BaseMeasurement
    {
        [XmlIgnore]
        public const string cPrefix = "ImpactFatigue";

        #region Properties, public
        private int _nrOfImpactsUntilBreak;
        public int NrOfImpactsUntilBreak
        {
            get { return _nrOfImpactsUntilBreak; }
            set
            {
                // Notifies only on a real change, so setting the same count again raises no
                // PropertyChanged event.
                if (_nrOfImpactsUntilBreak != value)
                {
                    _nrOfImpactsUntilBreak = value;
                    OnPropertyChanged("NrOfImpactsUntilBreak");
                }
            }
        }

        public double TotalEnergyApplied;
        #endregion

        public MeasurementImpactFatigue()
        {
            // Write uses the prefix as the start of the suggested file name.
            Prefix = cPrefix;
        }

        public override UserControl GetUserControlMeasurement(Window ownerWindow)
        {
            return new UserControlMeasurementImpactFatigue(this, ownerWindow);
        }

        /// <summary>
        /// This measurement has no result window; callers receive null and must handle it.
        /// </summary>
        public override Window GetResultWindow(Window owner, MachineParameters machineParameters)
        {
            return null;
        }

        /// <summary>
        /// Writing the MeasurementObject as an XMLFile
        /// </summary>
        /// <param name="directory">Complete path to the directory, f.e. @"C://Measurements"</param>
        public override void Write(string directory)
        {
            // if directory not exist, create it
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            // Create a filename
            PathName = SuggestFilename(directory, Prefix);
            // Unlike the energy calibration Write, this creates the target directory first when it
            // is missing.
            Save();
        }

        /// <summary>
        /// Save the MeasurementObject as an XML file
        /// </summary>
        public override void Save()
        {
            XmlSerializer xmlSerializer = GetXmlSerializer();
            Utils.XmlWrite(xmlSerializer, PathName, this, comment);
        }

        #region Methods that deal with result of Measuring Session
        /// <summary>
        /// Remark: in GetXmlSerializer, we have to indicate wich methodcalls are to be expected
        /// since we use covariance type
        /// </summary>
        /// <returns></returns>
        private static XmlSerializer GetXmlSerializer()
        {
            if (_xmlSerializer == null)
            {
                // The override applies to the member named "Method" declared on BaseMeasurement,
                // not to a member of this class.
                XmlAttributeOverrides attrOverrides = new XmlAttributeOverrides();
                attrOverrides.Add(
                    typeof(BaseMeasurement),
                    "Method",
                    Utils.GetXmlAttributes(new[] { typeof(MethodImpactFatigue)}));

                // Created once and cached in _xmlSerializer, then shared by Save and sXmlRead.
                _xmlSerializer = new XmlSerializer(typeof(MeasurementImpactFatigue), attrOverrides);
            }
            return _xmlSerializer;
        }

        private string comment = "Measurement Results of WELRORA ImpactFatigue Measurement";
        #endregion

        #region XmlRead

        private static XmlSerializer _xmlSerializer;
        public static MeasurementImpactFatigue sXmlRead(string file)
        {
            XmlSerializer xmlSerializer = GetXmlSerializer();

            using (var reader = new XmlTextReader(file))
            {
                reader.XmlResolver = null;
                // If the root does not deserialize to this type, the as cast gives null and the
                // next line throws NullReferenceException.
                var r = xmlSerializer.Deserialize(reader) as MeasurementImpactFatigue;
                r.PathName = file;
                return r;
            }
        }

        public override object XmlRead(string file)
        {
            return sXmlRead(file);
        }
        #endregion
    }
}
