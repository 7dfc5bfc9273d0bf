/*
 * Pairs a numeric sensor type with the calibration data of the main sensor and serializes both as
 * one blob. The blob holds a 2-byte type followed by the CalibrationData layout, 71 bytes in
 * total. BytesToSensorInformation reads them back in the same order and returns the number of
 * bytes consumed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml.XPath;
using WELRORA.UtilsManaged;
using WELRORA.Lib;
using WELRORA.ResultCodes;

namespace WELRORA.HeadlessIMU
{
    public class SensorInformation
    {
        public int V3xSensorType { get; set; }
        public CalibrationData calibrationDataImpactForce { get; set; } // sensor-specific calibration data for the main sensor

        public string HumanReadableTypeName
        {
            get
            {
                return SensorTypeInfo.GetHumanReadableTypeName(V3xSensorType);
            }
        }

        public SensorInformation()
        {
            V3xSensorType = 7000; // this is not a valid sensor type, to indicate that it is not an initialized value

            calibrationDataImpactForce = new CalibrationData();
            double minValueInNewton, maxValueInNewton;
            string sensorName;
            SensorType sensorType;
            // The type 7000 is looked up here as well. Only when the lookup returns true are the
            // CalibrationData defaults replaced, with the nominal value taking the minimum.
            if (SensorTypeInfo.GetSensorValuesInNewton(V3xSensorType, out minValueInNewton, out maxValueInNewton, out sensorName, out sensorType))
            {
                calibrationDataImpactForce.NominalValue = minValueInNewton;
                calibrationDataImpactForce.MaximalValue = maxValueInNewton;
                calibrationDataImpactForce.RangeValue = maxValueInNewton;
            }
        }


        public byte[] GetBytes(ushort version)
        {
            List<byte> blob = new List<byte>();
            blob.AddRange(BitConverter.GetBytes((ushort)V3xSensorType));
            blob.AddRange(calibrationDataImpactForce.GetBytes(version));
            return blob.ToArray();
        }

        public int BytesToSensorInformation(byte[] blob, int startAddress, ushort version)
        {
            int address = startAddress;

            // Unlike the calibration part, a blob too short for this field throws to the caller
            // instead of being logged.
            V3xSensorType = BitConverter.ToUInt16(blob, address); address += 2;

            // Adds the number of bytes the calibration reader consumed, which is less than 69 if
            // it stopped on an error.
            address += calibrationDataImpactForce.BytesToCalibrationData(blob, address, version);
            return address - startAddress;
        }
    }



}
