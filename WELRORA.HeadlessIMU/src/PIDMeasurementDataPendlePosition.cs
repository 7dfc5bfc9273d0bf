/*
 * Saves pendulum-position PID runs as CSV files with a header that ReadFromCsvFile can parse back,
 * and maps angles to quarter-pulse units before the shared oscillation analysis. SaveAsCsv builds
 * a timestamped name and delegates to SaveAsCsvFile, which writes the header and then one
 * ToStringCsv row per record.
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
    public class PIDMeasurementDataPendlePosition : PIDMeasurementData
    {
        /// <summary>
        /// Does nothing when records is null. The name carries the rounded from and to angles and
        /// the current time to the second, e.g. name A from 10.4 to 45 gives PidPosition_A_10-45_
        /// followed by the timestamp.
        /// </summary>
        public static void SaveAsCsv(string dir, string name, ICollection<PIDMeasurementData> records, double calibrationfactorAngleDegreePerPulse, PidParameters pid, double setPoint, double fromValue)
        {
            if (records != null)
            {
                var filename = "PidPosition_" + name + String.Format(CultureInfo.InvariantCulture, "_{0:F0}-{1:F0}_", fromValue, setPoint) + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture) + ".csv";

                Directory.CreateDirectory(dir);

                string file = Path.Combine(dir, filename);

                SaveAsCsvFile(file, name, records, calibrationfactorAngleDegreePerPulse, pid, setPoint,fromValue);
            }
        }

        private static void SaveAsCsvFile(string file, string name, ICollection<PIDMeasurementData> records, double calibrationfactorAngleDegreePerPulse, PidParameters pid, double setPoint, double fromValue)
        {
            Trace.WriteLine("SaveAsCsvFile '" + file + "'");

            Directory.CreateDirectory(Path.GetDirectoryName(file));

            // An existing file of the same name is overwritten.
            using (var writer = new StreamWriter(file, false, Encoding.UTF8))
            {
                writer.WriteLine(file);
                writer.WriteLine(name);
                writer.WriteLine("");
                // ReadFromCsvFile finds this line as the fourth line and takes the from value as
                // its fifth of six tokens, so the three lines above and this token layout must
                // stay as they are.
                writer.WriteLine(String.Format(CultureInfo.InvariantCulture, "targetValue,{0},[degrees],from,{1},[degrees]", setPoint,fromValue));
                writer.WriteLine("");
                writer.WriteLine(String.Format(CultureInfo.InvariantCulture, "calibrationfactorAngle,{0},[degrees/pulse]", calibrationfactorAngleDegreePerPulse));
                // Example: 45 degrees at 0.1 degrees per pulse gives 450 AD counts and 1800
                // quarter pulses.
                double setPointAsADCount = Math.Round(setPoint/calibrationfactorAngleDegreePerPulse);
                writer.WriteLine(String.Format("targetPosition,{0},[ADCounts]", setPointAsADCount));
                writer.WriteLine(String.Format("targetPosition,{0},[quarterpulses]", 4*setPointAsADCount));
                writer.WriteLine("");
                writer.WriteLine("ipart min,-4320,[quarterpulses]");
                writer.WriteLine("ipart max, 4320,[quarterpulses]");
                writer.WriteLine(String.Format(CultureInfo.InvariantCulture, "dt,{0},[s]", loopTime));
                writer.WriteLine("DC min,-511,[ADCounts]");
                writer.WriteLine("DC max,511,[ADCounts]");
                writer.WriteLine("");
                // The PID block is optional, so the header length varies; the reader skips to the
                // column-name line instead of counting lines.
                if (pid != null)
                {
                    writer.WriteLine(String.Format(CultureInfo.InvariantCulture, "p,{0}", pid.pGain));
                    writer.WriteLine(String.Format(CultureInfo.InvariantCulture, "i,{0}", pid.iGain));
                    writer.WriteLine(String.Format(CultureInfo.InvariantCulture, "d,{0}", pid.dGain));
                    writer.WriteLine("");
                }
                writer.WriteLine("All values and errors in [quarterpulses]");
                // The reader stops skipping the header at a line starting with Time [ms], so this
                // prefix must be kept.
                writer.WriteLine("Time [ms], Value, Error, PreviousError, IError, DError, DC, imuStatus");
             
                foreach (var record in records)
                {
                    writer.WriteLine(record.ToStringCsv());
                }
            }
        }

        /// <summary>
        /// Converts angles to quarter-pulse units, rounded to whole pulses as the pendulum is
        /// moved, then runs the shared analysis. Example: 45 degrees at 0.1 degrees per pulse
        /// gives 4*45/0.1 = 1800.
        /// </summary>
        public static void AnalyseForOscillation(ICollection<PIDMeasurementData> records, Double fromAngle, Double targetAngle, Int32 startMarginInQuarterPulseUnits, Int32 endMarginInQuarterPulseUnits, Double calibrationfactorAngleDegreePerPulse, out bool overshootAtStart, out bool overshootAtEnd, out bool oscillating, out bool reject)
        {
            // Rounding happens before the factor 4, so both values are multiples of 4; the margins
            // are passed on unchanged.
            var startValue = 4 * (Int32)Math.Round(fromAngle / calibrationfactorAngleDegreePerPulse);
            var targetValue = 4 * (Int32)Math.Round(targetAngle / calibrationfactorAngleDegreePerPulse);

            Trace.WriteLine(String.Format("  Analyzing from {0:F1} [º] to {1} [º] ( = from {2} to {3} [quarterpulseunits])", fromAngle, targetAngle, startValue, targetValue));
            AnalyseForOscillation(records, startValue, targetValue, startMarginInQuarterPulseUnits, endMarginInQuarterPulseUnits, out overshootAtStart, out overshootAtEnd, out oscillating, out reject);
        }
    }
}
