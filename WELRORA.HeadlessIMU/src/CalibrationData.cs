/*
 * Holds one sensor's calibration record and moves it between XML, through the public properties,
 * and a fixed binary layout written by GetBytes and read back by BytesToCalibrationData. Both
 * binary methods must keep the same field order and widths: three 4-byte Clarion date/time fields,
 * a 2-byte Person, five floats, a 2-byte day count, one polynomial-type byte and four doubles, 69
 * bytes in all. The force values and the factors are divided by SiUnitsBase.NewtonPerGramForce
 * when written and multiplied by it when read, so they are in newtons in memory and in gram-force
 * in the blob.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Windows;
using WELRORA.CommunicationsManaged;
using WELRORA.UtilsManaged;
using WELRORA.Lib;

namespace WELRORA.HeadlessIMU
{
    [Serializable]
    public class CalibrationData
    {
        public DateTime CalibrationDate { get; set; }
        public DateTime CalibrationDueDate { get; set; }
        public UInt16 Person { get; set; }
        public double NominalValue { get; set; }
        public double MaximalValue { get; set; }
        public double RangeValue { get; set; }
        public double Accuracy { get; set; }
        public double WaitTime { get; set; }
        /// <summary>
        /// XmlSerializer gives TimeSpan no useful XML form, so this property is skipped and
        /// XmlMaxTimeBetweenCalibrations carries it instead.
        /// </summary>
        [XmlIgnore]
        public TimeSpan MaxTimeBetweenCalibrations { get; set; }
        /// <summary>
        /// Text form of MaxTimeBetweenCalibrations for XML, so the default of 365 days is written
        /// as "365.00:00:00". A null value sets zero, and text that TimeSpan.Parse cannot read
        /// throws FormatException.
        /// </summary>
        [XmlElement("MaxTimeBetweenCalibrations")]
        public string XmlMaxTimeBetweenCalibrations
        {
            get
            {
                return MaxTimeBetweenCalibrations.ToString();
            }
            set
            {
                if (value == null)
                {
                    MaxTimeBetweenCalibrations = TimeSpan.Zero;
                }
                else
                {
                    MaxTimeBetweenCalibrations = TimeSpan.Parse(value);
                }
            }
        }
        public CalibrationPolynomType RequiredCalibrationPolynomType { get; set; }
        public double Factor3 { get; set; }
        public double Factor2 { get; set; }
        public double Factor1 { get; set; }
        public double Factor0 { get; set; }

        /// <summary>
        /// Person starts at 65535, the largest UInt16. WaitTime, Factor0, Factor2 and Factor3 keep
        /// their default of 0.
        /// </summary>
        public CalibrationData()
        {
            CalibrationDate = ClarionDateTime.FromClarionDateField(0);
            CalibrationDueDate = DateTime.Now;
            Person = 65535;
            NominalValue = 100;
            MaximalValue = 100;
            RangeValue = MaximalValue;
            Accuracy = 0.01;
            MaxTimeBetweenCalibrations = TimeSpan.FromDays(365);
            RequiredCalibrationPolynomType = CalibrationPolynomType.firstOrder_y_eq_fac1_times_x;
            Factor1 = 0.0012436;
        }


        /// <summary>
        /// Adds each field in the order BytesToCalibrationData reads them. BitConverter uses the
        /// machine's byte order, which is little-endian on x86 PCs.
        /// </summary>
        public byte[] GetBytes(ushort version)
        {
            List<byte> blob = new List<byte>();
			uint timeField, dateField;
            ClarionDateTime.ToClarionDateAndTimeField(CalibrationDate, out dateField, out timeField);
            blob.AddRange(BitConverter.GetBytes((int)timeField)); // Time
            blob.AddRange(BitConverter.GetBytes((int)dateField)); // Date
            long calDueDateField = ClarionDateTime.ToClarionDateField(CalibrationDueDate);
            blob.AddRange(BitConverter.GetBytes((int)calDueDateField)); // CalibrationDueDate
            blob.AddRange(BitConverter.GetBytes(Person)); // Person
            // A float keeps about seven significant digits, so after the division here and the
            // multiplication on reading, a value such as 100 N comes back close to 100 but not
            // always exactly 100.
            blob.AddRange(BitConverter.GetBytes((float)(NominalValue / SiUnitsBase.NewtonPerGramForce)));  // NominalValue
            blob.AddRange(BitConverter.GetBytes((float)(MaximalValue / SiUnitsBase.NewtonPerGramForce)));  // MaximalValue
            blob.AddRange(BitConverter.GetBytes((float)(RangeValue / SiUnitsBase.NewtonPerGramForce)));
            // Accuracy and WaitTime are stored without unit scaling.
            blob.AddRange(BitConverter.GetBytes((float)Accuracy)); // Accuracy
            blob.AddRange(BitConverter.GetBytes((float)WaitTime)); // WaitTime
            // TotalDays is truncated to whole days: 365 days gives 365, and 1.5 days gives 1.
            ushort maxTimeBetweenCalibrations = (ushort)MaxTimeBetweenCalibrations.TotalDays;
            blob.AddRange(BitConverter.GetBytes(maxTimeBetweenCalibrations)); // MaxTimeBetweenCalibrations

            // Polynom coefficients
            blob.Add((byte)RequiredCalibrationPolynomType);
            // After the single enum byte, the factors follow as 8-byte doubles, from Factor0 up to
            // Factor3.
            blob.AddRange(BitConverter.GetBytes(Factor0 / SiUnitsBase.NewtonPerGramForce));
            blob.AddRange(BitConverter.GetBytes(Factor1 / SiUnitsBase.NewtonPerGramForce));
            blob.AddRange(BitConverter.GetBytes(Factor2 / SiUnitsBase.NewtonPerGramForce));
            blob.AddRange(BitConverter.GetBytes(Factor3 / SiUnitsBase.NewtonPerGramForce));

            return blob.ToArray();
        }

        /// <summary>
        /// Reads the fields in GetBytes order from startAddress and returns how many bytes it
        /// consumed: 69 for a complete record, so the caller can continue after it. If the blob
        /// ends early, the exception is logged, fields not yet reached keep their previous values,
        /// and the returned count is below 69.
        /// </summary>
        public int BytesToCalibrationData( byte[] blob, int startAddress, ushort version)
        {
            int address = startAddress;

            try
            {
                // The field is read as unsigned although it was written as int, because the four
                // bytes are the same.
                uint timeField = BitConverter.ToUInt32(blob, address);
                address += 4;
                uint dateField = BitConverter.ToUInt32(blob, address);
                address += 4;
                CalibrationDate = ClarionDateTime.FromClarionDateAndTimeFields(dateField, timeField);

                uint calDueDateField = BitConverter.ToUInt32(blob, address);
                address += 4;
                CalibrationDueDate = ClarionDateTime.FromClarionDateField(calDueDateField);

                Person = BitConverter.ToUInt16(blob, address); address += 2; // Person
                NominalValue = SiUnitsBase.NewtonPerGramForce * BitConverter.ToSingle(blob, address); address += 4;  // NominalValue
                MaximalValue = SiUnitsBase.NewtonPerGramForce * BitConverter.ToSingle(blob, address); address += 4;  // MaximalValue
                RangeValue = SiUnitsBase.NewtonPerGramForce * BitConverter.ToSingle(blob, address); address += 4; // RangeValue 
                Accuracy = BitConverter.ToSingle(blob, address); address += 4; // Accuracy
                WaitTime = BitConverter.ToSingle(blob, address); address += 4; // WaitTime
                ushort maxTimeBetweenCalibrations = BitConverter.ToUInt16(blob, address); address += 2;
                MaxTimeBetweenCalibrations = TimeSpan.FromDays(maxTimeBetweenCalibrations);

                // The cast does not check that the byte is a defined CalibrationPolynomType
                // member, so an unknown value passes through. The inner catch only handles a read
                // past the end of the blob.
                try
                {
                    RequiredCalibrationPolynomType = (CalibrationPolynomType)blob[address++];
                }
                catch (Exception exc)
                {
                    System.Diagnostics.Trace.WriteLine(Utils.DescribeException(exc));
                }

                Factor0 = SiUnitsBase.NewtonPerGramForce * BitConverter.ToDouble(blob, address); address += 8;

				Factor1 = SiUnitsBase.NewtonPerGramForce * BitConverter.ToDouble(blob, address); address += 8;

				Factor2 = SiUnitsBase.NewtonPerGramForce * BitConverter.ToDouble(blob, address); address += 8;

				Factor3 = SiUnitsBase.NewtonPerGramForce * BitConverter.ToDouble(blob, address); address += 8;
            }
            catch (Exception exc)
            {
                System.Diagnostics.Trace.WriteLine(Utils.DescribeException(exc));
            }
            return address - startAddress;
        }


    }

}
