/*
 * Holds one sample of a PID control loop and converts it between a binary packet, a CSV row and
 * back. RecordFromBytes decodes a received packet and reports whether the status still shows
 * control. ToStringCsv writes a row that ReadFromCsvFile parses back from the same field
 * positions. AnalyseForOscillation scans a sequence of samples for overshoot or a growing error.
 * The unit-specific subclasses turn their physical set points into the integer units these fields
 * carry before calling the shared analysis.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

using System.Diagnostics;

using WELRORA.Lib;

namespace WELRORA.HeadlessIMU
{
    /// <summary>
    /// Fields are public and are filled directly by the decoders; the four Int32 fields stay zero
    /// unless a packet or row long enough to carry them was read.
    /// </summary>
    public class PIDMeasurementData
    {
        protected const double loopTime = 0.01;  // sample/loop time of the see apcs function in seconds

        #region Variables

        // values
        public TimeSpan sampleTime;
        public short currentValue;
        public short currentError;
        public short DC;

        // status
        public short previousError;
        public short IError;
        public short DError;
        public bool pidValuesHaveChanged;
        /// <summary>
        /// 24-bit status taken from packet bytes 13 to 15 and written to CSV as six hex digits.
        /// </summary>
        public Int64 imuStatus;
        /// <summary>
        /// Filled from packets of at least 28 bytes (P, I, D) or 32 bytes (PendleDC1000), or from
        /// 12-field CSV rows.
        /// </summary>
        public Int32 PendleDCDelta1000_P;
        public Int32 PendleDCDelta1000_I;
        public Int32 PendleDCDelta1000_D;
        public Int32 PendleDC1000;

        #endregion Variables

        #region Constructor

        public PIDMeasurementData()
        {
        }

        /// <summary>
        /// sampleTime is taken in milliseconds; DC and the four Int32 fields are left at zero.
        /// </summary>
        public PIDMeasurementData(int sampleTime, short currentValue, short currentError, short previousError, short IError, short DError, bool pidValuesHaveChanged, Int64 imuStatus)
        {
            this.sampleTime = TimeSpan.FromMilliseconds(sampleTime);

            // values
            this.currentValue = currentValue;
            this.currentError = currentError;

            // status
            this.previousError = previousError;
            this.IError = IError;
            this.DError = DError;
            this.pidValuesHaveChanged = pidValuesHaveChanged;
            this.imuStatus = imuStatus;
        }

        #endregion Constructor

        /// <summary>
        /// Walks the records in order and rejects at the first record that passes startValue by
        /// more than startMargin in the wrong direction, passes targetValue by more than endMargin,
        /// or shows the error growing again after it first began to shrink. The overshoot flags are
        /// recomputed for each record, so at a reject they describe only that record. Null or empty
        /// records, or a run with no such record, give all four outputs false.
        /// </summary>
        public static void AnalyseForOscillation(ICollection<PIDMeasurementData> records, Int32 startValue, Int32 targetValue, Int32 startMargin, Int32 endMargin, out bool overshootAtStart, out bool overshootAtEnd, out bool oscillating, out bool reject)
        {
            Trace.WriteLine(String.Format("  Analyzing from {0} to {1}", startValue, targetValue));

            bool up;

            // Equal start and target values count as a downward move.
            if (targetValue > startValue)
            {
                up = true;
            }
            else
            {
                up = false;
            }

            overshootAtStart = false;
            overshootAtEnd = false;

            if (records != null)
            {
                Int32 recordnr = 0;
                oscillating = false;

                Int32 maxOvershootAtEnd = 0;
                Boolean bStartDetected = false;

                foreach (PIDMeasurementData r in records)
                {
                    // The start is the first record whose error magnitude is smaller than its
                    // previousError; that record is not itself tested for growth.
                    if (!bStartDetected)
                    {
                        if (Math.Abs(r.currentError) < Math.Abs(r.previousError))
                        {
                            bStartDetected = true;
                        }
                    }
                    else
                    {
                        // After the start, an error that grows by more than endMargin marks
                        // oscillation; e.g. previousError 40, endMargin 20 and currentError -70
                        // give 70 > 60.
                        if (Math.Abs(r.currentError) > Math.Abs(r.previousError) + endMargin)
                        {
                            oscillating = true;
                        }
                    }

                    // Example for an upward move from 0 to 1000 with startMargin 50 and endMargin
                    // 20: a value of -60 sets overshootAtStart, 1030 sets overshootAtEnd, and 1010
                    // sets neither.
                    if (up)
                    {
                        overshootAtStart = r.currentValue < (startValue - startMargin);
                        overshootAtEnd = r.currentValue > (targetValue + endMargin);
                    }
                    else // (targetValue < startValue)
                    {
                        overshootAtStart = r.currentValue > (startValue + startMargin);
                        overshootAtEnd = r.currentValue < (targetValue - endMargin);
                    }

                    // The method returns at the first overshoot, so maxOvershootAtEnd holds that
                    // one record's distance from the target, e.g. 30 for a value of 1030.
                    if (overshootAtEnd && (maxOvershootAtEnd < Math.Abs(targetValue - r.currentValue)))
                    {
                        maxOvershootAtEnd = Math.Abs(targetValue - r.currentValue);
                    }

                    if (overshootAtStart || overshootAtEnd || oscillating)
                    {
                        Trace.WriteLine(String.Format("rejected detected at record {0}", recordnr));
                        Trace.WriteLine(String.Format("  overshootAtStart = {0}", overshootAtStart));
                        Trace.WriteLine(String.Format("  overshootAtEnd   = {0}", overshootAtEnd));
                        Trace.WriteLine(String.Format("  oscillating      = {0}", oscillating));
                        Trace.WriteLine(String.Format("  maxOvershoot     = {0}", maxOvershootAtEnd));
                        reject = true;
                        return;
                    }

                    recordnr++;
                }
            }

            // Reached only without a reject, so every flag is cleared here; this also assigns
            // oscillating when records is null.
            overshootAtStart = false;
            overshootAtEnd = false;
            oscillating = false;
            reject = false;
        }

        /// <summary>
        /// Decodes a big-endian packet of at least 16 bytes; null or shorter input returns null
        /// with controlling false. sampleTime is the wall-clock time elapsed since recordingStarted
        /// at the moment of decoding, not a time carried in the packet.
        /// </summary>
        public static PIDMeasurementData RecordFromBytes(byte[] bytes, DateTime recordingStarted,Int64 stopbit, out bool controlling)
        {
            if ((bytes != null) && (bytes.Length >= 16))
            {
                var record = new PIDMeasurementData();
                record.sampleTime = DateTime.Now - recordingStarted;
                // Byte 12 equal to 1 marks a packet with PID values; any other value yields a
                // record with only sampleTime set, though the status still decides controlling.
                bool pidValuesHaveChanged = bytes[12] == 1;
                // Three status bytes form a 24-bit value, e.g. 0x01, 0x02, 0x03 gives 0x010203.
                Int64 imuStatus = (bytes[13] << 16) + (bytes[14] << 8) + bytes[15];

                if (pidValuesHaveChanged)
                {
                    record.pidValuesHaveChanged = pidValuesHaveChanged;
                    record.imuStatus = imuStatus;
                    // Each pair forms an unsigned 16-bit value that the cast to short
                    // reinterprets, so bytes 0xFF 0xFE give 65534 and then -2.
                    record.currentValue = (short)((bytes[0] << 8) + bytes[1]);
                    record.currentError = (short)((bytes[2] << 8) + bytes[3]);
                    record.DC = (short)((bytes[4] << 8) + bytes[5]);
                    record.previousError = (short)((bytes[6] << 8) + bytes[7]);
                    record.IError = (short)((bytes[8] << 8) + bytes[9]);
                    record.DError = (short)((bytes[10] << 8) + bytes[11]);
                    if (bytes.Length >= 28)
                    {
                        // Additive operators bind tighter than shifts, so this evaluates as
                        // ((b16*256 + b17)*256 + b18)*256 + b19, a big-endian 32-bit value; a
                        // first byte of 0x80 or more gives a negative result.
                        record.PendleDCDelta1000_P = (((bytes[16] << 8) + bytes[17] << 8) + bytes[18] << 8) + bytes[19];
                        record.PendleDCDelta1000_I = (((bytes[20] << 8) + bytes[21] << 8) + bytes[22] << 8) + bytes[23];
                        record.PendleDCDelta1000_D = (((bytes[24] << 8) + bytes[25] << 8) + bytes[26] << 8) + bytes[27];
                    }
                    if (bytes.Length >= 32)
                    { 
                        record.PendleDC1000 = (((bytes[28] << 8) + bytes[29] << 8) + bytes[30] << 8) + bytes[31];
                    }
                }

                // controlling is false only when every bit set in stopbit is also set in the
                // status.
                if ((imuStatus & stopbit) == stopbit) // IMU stops controlling
                {
                    controlling = false;
                }
                else
                {
                    controlling = true;
                }
                return record;
            }
            controlling = false;
            return null;
        }

        /// <summary>
        /// Reads back a CSV log. It returns null if the file is missing or ends before the column
        /// names, and fromValue stays NaN unless line 3 has exactly six comma-separated tokens.
        /// </summary>
        public static ICollection<PIDMeasurementData> ReadFromCsvFile(string file, out double fromValue)
        {
            Trace.WriteLine("ReadFromCsvFile '" + file + "'");

            fromValue = Double.NaN;

            if (File.Exists(file))
            {
                using (var reader = new StreamReader(file))
                {
                    // The header is skipped up to the column names, so its length may differ with
                    // the PID block that the writer adds.
                    for (int i = 0; ; i++)
                    {
                        string headerLine=reader.ReadLine();

                        if (headerLine == null)
                        {
                            return null;
                        }

                        switch (i)
                        {
                            case 3:
                                // "targetValue,..,from,..", written with the invariant culture.
                                var tokens = headerLine.Split(new char[] {','});
                                // Both saved header formats give six tokens here, so tokens[4] is
                                // the from value; Double.Parse throws if it is not a number.
                                if (tokens.Length == 6)
                                {
                                    fromValue = Double.Parse(tokens[4], CultureInfo.InvariantCulture);
                                }
                                break;
                            default:
                                break;
                        }
                        if (headerLine.StartsWith("Time [ms]"))
                            break;
                    }

                    ICollection<PIDMeasurementData> records = new List<PIDMeasurementData>();

                    for (; ; )
                    {
                        string line = reader.ReadLine();

                        if (line == null)
                        {
                            break;
                        }

                        string[] fields = line.Split(new char[] { ',' });

                        // Data rows are read as ToStringCsv writes them: 12 fields when the PID
                        // values have changed, otherwise 8 with only the time and the status. The
                        // first row that does not match ends the read, and the rows read so far are
                        // returned.
                        if (fields.Length != 8 && fields.Length != 12)
                        {
                            break;
                        }
                        int fieldCounter = 0;
                        var record = new PIDMeasurementData();
                        // Time is parsed as a double, so both the whole and the fractional
                        // millisecond values that ToStringCsv writes are accepted.
                        record.sampleTime = TimeSpan.FromMilliseconds(double.Parse(fields[fieldCounter++], CultureInfo.InvariantCulture));
                        // The field count alone decides the flag, matching the two row shapes
                        // ToStringCsv writes.
                        record.pidValuesHaveChanged = fields.Length == 12;
                        if (record.pidValuesHaveChanged)
                        {
                            // Fields 1 to 6 follow the writer's order; the Int32 fields at 8 to 11
                            // come after the status at index 7.
                            record.currentValue = (short)int.Parse(fields[fieldCounter++]);
                            record.currentError = (short)int.Parse(fields[fieldCounter++]);
                            record.previousError = (short)int.Parse(fields[fieldCounter++]);
                            record.IError = (short)int.Parse(fields[fieldCounter++]);
                            record.DError = (short)int.Parse(fields[fieldCounter++]);
                            record.DC = (short)int.Parse(fields[fieldCounter++]);
                            record.PendleDCDelta1000_P = int.Parse(fields[8]);
                            record.PendleDCDelta1000_I = int.Parse(fields[9]);
                            record.PendleDCDelta1000_D = int.Parse(fields[10]);
                            record.PendleDC1000 = int.Parse(fields[11]);
                        }
                        // The status is written as six hex digits.
                        record.imuStatus = Int64.Parse(fields[7], NumberStyles.HexNumber);
                        records.Add(record);
                    }

                    return records;
                }
            }
            return null;
        }

        /// <summary>
        /// Rows with pidValuesHaveChanged give 12 fields, with DC before the status and the status
        /// written as six hex digits. The other rows carry only the time and the status.
        /// </summary>
        public string ToStringCsv()
        {
            StringBuilder sb = new StringBuilder();
            if (pidValuesHaveChanged)
            {
                // Rows with PID values round the time to whole milliseconds, while status-only
                // rows keep fractional milliseconds.
                sb.Append(sampleTime.TotalMilliseconds.ToString("F0"));
                sb.Append(",");
                sb.Append(currentValue.ToString());
                sb.Append(",");
                sb.Append(currentError.ToString());
                sb.Append(",");
                sb.Append(previousError.ToString());
                sb.Append(",");
                sb.Append(IError.ToString());
                sb.Append(",");
                sb.Append(DError.ToString());
                sb.Append(",");
                sb.Append(DC.ToString());
                sb.Append(",");
                sb.Append(imuStatus.ToString("X6"));
                sb.Append(",");
                sb.Append(PendleDCDelta1000_P.ToString());
                sb.Append(",");
                sb.Append(PendleDCDelta1000_I.ToString());
                sb.Append(",");
                sb.Append(PendleDCDelta1000_D.ToString());
                sb.Append(",");
                sb.Append(PendleDC1000.ToString());
            }
            else
            {
                sb.Append(sampleTime.TotalMilliseconds.ToString(CultureInfo.InvariantCulture));
                // Seven commas leave six empty fields, putting the status at index 7 as in the
                // full row, for 8 fields in all.
                sb.Append(",,,,,,,");
                sb.Append(imuStatus.ToString("X6"));
            }

            return sb.ToString();
        }

        public override String ToString()
        {
            // A record prints as its CSV row, for example in trace output.
            return ToStringCsv();
        }

       

    }
}
