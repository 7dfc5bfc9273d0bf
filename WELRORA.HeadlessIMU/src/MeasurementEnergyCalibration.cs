/*
 * Stores the rows of one energy-calibration run together with running statistics of the speed at
 * the minimum position and of the maximum speed. Add is the only path that feeds the statistics,
 * so assigning Data directly leaves them unchanged. Persistence goes through one XmlSerializer per
 * process, created on first use and shared by Save and sXmlRead. Write picks a file name, and Save
 * writes to PathName. SaveAsCsvFile exports a short header followed by one CSV row per entry.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using WELRORA.Lib;
using WELRORA.Statistics;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU
{
    /// <summary>
    /// Contains the results of an Energy Calibration
    /// </summary>
    [DataContract(Namespace = "http://www.welrora.com")]
    
    public class MeasurementEnergyCalibration : BaseMeasurement
    {
        [DataMember]
        public List<ImuImpactSpeedCalibrationData> Data;

        public GeneralStatistics StatsSpeedAtMinPosition { get; set; }

        public GeneralStatistics StatsMaxSpeed { get; set; }

        public MeasurementEnergyCalibration()
            : base()
        {
            Data = new List<ImuImpactSpeedCalibrationData>();
            StatsSpeedAtMinPosition = new GeneralStatistics();
            StatsMaxSpeed = new GeneralStatistics();
        }

        /// <summary>
        /// Keeps Data and both statistics in step: each row adds one sample to each statistic.
        /// </summary>
        public void Add(ImuImpactSpeedCalibrationData value)
        {
            Data.Add(value);
            StatsSpeedAtMinPosition.Add(value.SpeedAtMinPosition);
            StatsMaxSpeed.Add(value.MaxSpeed);
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var sp in Data)
            {
                sb.AppendLine(sp.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Save writes to PathName, so it needs PathName set first, either here or by sXmlRead.
        /// </summary>
        public override void Write(string directory)
        {
            PathName = SuggestFilename(directory, "Imu_VelocityCalibration");
            Save();
        }

        public override void Save()
        {
            XmlSerializer xmlSerializer = GetXmlSerializer();
            Utils.XmlWrite(xmlSerializer, PathName, this, comment);
        }

        /// <summary>
        /// Built lazily with the overrides from GetXmlAttributeOverrides and cached in the static
        /// field, so the serializer with overrides is constructed only once.
        /// </summary>
        private static XmlSerializer GetXmlSerializer()
        {
            if (_xmlSerializer == null)
            {
                _xmlSerializer = new XmlSerializer(typeof (MeasurementEnergyCalibration),
                                                   GetXmlAttributeOverrides());
            }
            return _xmlSerializer;
        }

        private readonly string comment = "Measurement " +
                                                "Results of WELRORA Energy Calibration Measurement";

        private static XmlSerializer _xmlSerializer;

        ///  <summary>
        /// Reads a xml-file into a MeasurementObject
        /// </summary>
        ///  <param name="file">containing full Path</param>
        ///  <returns>MeasurementObeject</returns>
        public static MeasurementEnergyCalibration sXmlRead(string file)
        {
            XmlSerializer xmlSerializer = GetXmlSerializer();

            using (var reader = new XmlTextReader(file))
            {
                // With a null resolver, external DTDs and entities referenced by the file are not
                // fetched.
                reader.XmlResolver = null;
                var r = xmlSerializer.Deserialize(reader) as MeasurementEnergyCalibration;

                // If the root element does not deserialize to this type, the as cast gives null;
                // that null is returned without PathName being set or Update being run.
                if (r != null)
                {
                    r.PathName = file;
                    r.Update();
                }

                return r;
            }
        }

        public override object XmlRead(string file)
        {
            return sXmlRead(file);
        }

        /// <summary>
        /// Overwrites the file (append is false) using UTF-8 with a byte-order mark. The first line
        /// is the file's own path, followed by tester, unit, start time, a column header and one
        /// ToStringCsv row per entry.
        /// </summary>
        public void SaveAsCsvFile(string file)
        {
            Trace.WriteLine("SaveAsCsvFile '" + file + "'");
            using (var sw = new StreamWriter(file, false, Encoding.UTF8))
            {
                sw.WriteLine(file);
                sw.WriteLine(string.Format("Tester,{0}", InfoTester));
                sw.WriteLine(string.Format("MeasurementUnit,{0}", InfoMeasurementUnit));
                sw.WriteLine(string.Format("Time,{0}", StartTime));
                sw.WriteLine("SpringForceRequested [N], AngleRequested, SpringForceRealized, AngleRealized, Speed");
                foreach (var p in Data)
                {
                    sw.WriteLine(p.ToStringCsv());
                }
            }
        }
    }
}
