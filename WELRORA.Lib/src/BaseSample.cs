using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Serialization;
using WELRORA.UtilsManaged;

namespace WELRORA.Lib
{
    /// <summary>
    /// The measurements made on one sample with one method, and their statistics. The sample file
    /// holds the method and the statistics; the measurements stay in their own files in the same
    /// directory (<see cref="BaseMeasurement.GetFilenames"/>).
    /// </summary>
    [Serializable]
    public class BaseSample
    {
        private const string comment = "WELRORA Sample";

        public BaseSample()
            : this(null)
        {
        }

        public BaseSample(BaseMethod method)
        {
            Method = method;
        }

        public BaseMethod Method { get; set; }

        public int SampleNr { get; set; }

        /// <summary>
        /// The file the sample was read from or written to.
        /// </summary>
        [XmlIgnore]
        public string PathName { get; set; }

        /// <summary>
        /// Adds a measurement; the base gives it this sample's number.
        /// </summary>
        public virtual void Add(BaseMeasurement m)
        {
            if (m != null)
                m.SampleNr = SampleNr;
        }

        public virtual void AddToStatistics(BaseMeasurement m)
        {
        }

        public virtual void Remove(BaseMeasurement m)
        {
        }

        public virtual void RebuildStatistics()
        {
        }

        /// <summary>
        /// Deletes the files of the selected measurements and removes them from the sample.
        /// </summary>
        public void DeleteMeasurementsSelectedInListView(IList selectedItems)
        {
            var selected = new List<BaseMeasurement>();
            foreach (object item in selectedItems)
            {
                var m = item as BaseMeasurement;
                if (m != null)
                    selected.Add(m);
            }

            foreach (BaseMeasurement m in selected)
            {
                if (!string.IsNullOrEmpty(m.PathName) && File.Exists(m.PathName))
                    File.Delete(m.PathName);
                Remove(m);
            }
        }

        /// <summary>
        /// Writes the sample to Sample_{SampleNr}_{type}.xml in the directory, which is created
        /// when missing.
        /// </summary>
        public void Write(string directory)
        {
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            PathName = Path.Combine(directory, string.Format(CultureInfo.InvariantCulture, "Sample_{0:D15}_{1}.xml", SampleNr, GetType().Name));
            Save();
        }

        public void Save()
        {
            Utils.XmlWrite(BaseMeasurement.GetXmlSerializer(GetType(), typeof(BaseSample)), PathName, this, comment);
        }

        /// <summary>
        /// Reads a sample of this object's type from the file.
        /// </summary>
        public virtual object XmlRead(string file)
        {
            using (XmlReader reader = XmlReader.Create(file))
            {
                var sample = (BaseSample)BaseMeasurement.GetXmlSerializer(GetType(), typeof(BaseSample)).Deserialize(reader);
                sample.PathName = file;
                return sample;
            }
        }

        /// <summary>
        /// The view of the sample; null when there is none.
        /// </summary>
        public virtual UserControl GetUserControlSample(Window parent, MachineParameters machineParameters)
        {
            return null;
        }

        /// <summary>
        /// A window with the view of the sample; null when there is none.
        /// </summary>
        public Window GetWindowSample(Window parent, MachineParameters machineParameters)
        {
            UserControl uc = GetUserControlSample(parent, machineParameters);
            if (uc == null)
                return null;
            return WindowFactory.Create(parent, string.Format(CultureInfo.InvariantCulture, "Sample {0}", SampleNr), uc, null);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} ({2})", GetType().Name, SampleNr,
                Method != null ? Method.Name : "no method") + Environment.NewLine;
        }
    }
}
