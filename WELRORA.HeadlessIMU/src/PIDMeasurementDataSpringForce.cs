/*
 * Saves spring-force PID runs as CSV files whose header ReadFromCsvFile can read back, and
 * converts forces in newtons to AD counts before the shared oscillation analysis. SaveAsCsv names
 * the file and delegates to SaveAsCsvFile, which writes the header lines and then one ToStringCsv
 * row per record. AnalyseForOscillation only scales its inputs and hands them on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

using WELRORA.Lib;
using System.Diagnostics;


namespace WELRORA.HeadlessIMU
{
    public class PIDMeasurementDataSpringForce : PIDMeasurementData
    {
        /// <summary>
        /// Null records write nothing; the name carries the rounded from and to forces and a
        /// timestamp to the second, and an existing file of that name is overwritten.
        /// </summary>
        public static void SaveAsCsv(string dir, string name, ICollection<PIDMeasurementData> records, double calibrationfactorNewtonPerAdCount, PidParameters pid, double setPoint, double fromValue)
        {
            if (records != null)
            {
                var filename = "PidSpringForce_" + name + String.Format(CultureInfo.InvariantCulture, "_{0:F0}-{1:F0}_", fromValue, setPoint) + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture) + ".csv";

                Directory.CreateDirectory(dir);

                string file = Path.Combine(dir, filename);

                SaveAsCsvFile(file, name, records, calibrationfactorNewtonPerAdCount, pid, setPoint, fromValue);
            }
        }

        private static void SaveAsCsvFile(string file, string name, ICollection<PIDMeasurementData> records, double calibrationfactorNewtonPerAdCount, PidParameters pid, double setPoint, double fromValue)
        {
            Trace.WriteLine("SaveAsCsvFile '" + file + "'");

            Directory.CreateDirectory(Path.GetDirectoryName(file));

            using (var writer = new StreamWriter(file, false, Encoding.UTF8))
            {
                writer.WriteLine(file);
                writer.WriteLine(name);
                writer.WriteLine("");
                // Kept as the fourth line with six tokens so ReadFromCsvFile can take the from
                // value from the fifth token.
                writer.WriteLine(String.Format(CultureInfo.InvariantCulture, "targetValue,{0},[N],from,{1},[N]", setPoint, fromValue));
                writer.WriteLine("");
                writer.WriteLine(String.Format(CultureInfo.InvariantCulture, "calibrationfactor,{0},[N/ADCounts]", calibrationfactorNewtonPerAdCount));
                // Example: 10 N at 0.02 N per count gives 500 AD counts; unlike the position file,
                // there is no quarter-pulse line.
                double setPointAsADCount = Math.Round(setPoint / calibrationfactorNewtonPerAdCount);
                writer.WriteLine(String.Format("targetValue,{0},[ADCounts]", setPointAsADCount));
                writer.WriteLine("");
                writer.WriteLine("");
                writer.WriteLine("ipart min,102,[ADCounts]");
                writer.WriteLine("ipart max,-102,[ADCounts]");
                writer.WriteLine(String.Format(CultureInfo.InvariantCulture, "dt,{0},[s]", loopTime));
                writer.WriteLine("DC min,-511,[ADCounts]");
                writer.WriteLine("DC max,511,[ADCounts]");
                writer.WriteLine("");
                // Optional, so the reader finds the data by the Time [ms] line below rather than
                // by line count.
                if (pid != null)
                {
                    writer.WriteLine(String.Format(CultureInfo.InvariantCulture, "p,{0}", pid.pGain));
                    writer.WriteLine(String.Format(CultureInfo.InvariantCulture, "i,{0}", pid.iGain));
                    writer.WriteLine(String.Format(CultureInfo.InvariantCulture, "d,{0}", pid.dGain));
                    writer.WriteLine("");
                }
                writer.WriteLine("All values and errors in [AD Counts]");
                writer.WriteLine("Time [ms], Value, Error, PreviousError, IError, DError, DC, imuStatus");
            
                foreach (var record in records)
                {
                    writer.WriteLine(record.ToStringCsv());
                }
            }
        }

        /// <summary>
        /// Margins are passed on unchanged and must already be in AD counts.
        /// </summary>
        public static void AnalyseForOscillation(ICollection<PIDMeasurementData> records, Double startForce, Double targetForce, Int32 startMargin, Int32 endMargin, double calibrationFactor, out bool overshootAtStart, out bool overshootAtEnd, out bool oscillating, out bool reject)
        {
            // convert from force [N] to ADC-value [units]

            var startValue = (Int32)(startForce / calibrationFactor);   
            // Both casts truncate toward zero instead of rounding, e.g. 10 N at 0.3 N per count
            // gives 33.33 and then 33, and -10 N gives -33.
            var targetValue = (Int32)(targetForce / calibrationFactor);

            Trace.WriteLine(String.Format("  Analyzing from {0:F1} [N] to {1} [N] ( = from {2} to {3} [units])", startForce, targetForce, startValue, targetValue));
            AnalyseForOscillation(records, startValue, targetValue, startMargin, endMargin, out overshootAtStart, out overshootAtEnd, out oscillating, out reject);
        }
    }
}
