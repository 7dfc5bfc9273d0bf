using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using WELRORA.CondorCommunicationShared;
using WELRORA.Lib;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// The head board. The memory of the mounted measurement unit holds its HeadMUInfo as
    /// UTF-8 XML (the image); the head reads it, lets the injected muFactory make the unit,
    /// selects the unit's sensors and switches the light.
    /// </summary>
    public class CondorControllerBoardHead : CondorControllerBoard, IHead
    {
        /// <summary>
        /// GetState replies [StateBits, image counter (changes when another unit is mounted),
        /// active sensor, image size (UInt16), light in per mille (UInt16), 0]. ReadImage takes
        /// the address (UInt16) and replies the 8 image bytes from there. SelectSensor takes
        /// the position in data[0]; SetLight the light in per mille (UInt16). WriteImage takes the
        /// address (UInt16), the size of the new image (UInt16) and 4 image bytes from there; the
        /// write that reaches the size mounts the new image. Little-endian.
        /// </summary>
        public enum CommandsHead : byte
        {
            GetState = 0x10,
            ReadImage = 0x11,
            SelectSensor = 0x12,
            SetLight = 0x13,
            WriteImage = 0x14,
        }

        /// <summary>
        /// The image bytes that one WriteImage carries.
        /// </summary>
        public const int WriteImageBytes = 4;

        [Flags]
        public enum StateBits : byte
        {
            MeasurementUnitPresent = 0x01,
        }

        /// <summary>
        /// Tool protection limits as fractions of the active sensor's nominal force.
        /// </summary>
        private const double toolProtectionFraction = 0.1;
        private const double toolProtectionFractionDestructiveTest = 1.0;

        private static readonly XmlSerializer imageSerializer = new XmlSerializer(typeof(HeadMUInfo));

        private readonly object stateLock = new object();
        private IMeasurementUnit measurementUnit;
        private int activeSensor = -1;
        private int imageCounter = -1;

        public CondorControllerBoardHead()
        {
        }

        public CondorControllerBoardHead(BusAddress busAddress, byte nodeAddress)
            : base(busAddress, nodeAddress, ControllerHardwareTypesBase.XYZDHEAD, "Head")
        {
        }

        /// <summary>
        /// Makes the unit from the info read from its memory.
        /// </summary>
        [XmlIgnore]
        public IMUFactory muFactory { get; set; }

        [XmlIgnore]
        public IMeasurementUnit CurrentlyLoadedMeasurementUnit
        {
            get { return measurementUnit; }
        }

        [XmlIgnore]
        public SensorInfo CurrentlyActiveSensor
        {
            get { return GetSensor(measurementUnit, activeSensor); }
        }

        public event EventHandler<SensorChangedEventArgs> CurrentlyActiveSensorChanged;
        public event EventHandler<MuChangedEventArgs> MeasurementUnitChanged;
        public event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Reads the mounted unit, if any.
        /// </summary>
        public override void Initialize()
        {
            imageCounter = -1;
            UpdateControllerBoardHeadState();
            Ok = true;
        }

        public void UpdateControllerBoardHeadState()
        {
            bool muChanged = false;
            bool sensorChanged = false;
            lock (stateLock)
            {
                byte[] state = Query((byte)CommandsHead.GetState, null);
                bool present = (((StateBits)state[0]) & StateBits.MeasurementUnitPresent) != 0;
                int counter = state[1];
                int sensor = state[2];
                if (counter != imageCounter)
                {
                    imageCounter = counter;
                    measurementUnit = present ? ReadMeasurementUnit(BitConverter.ToUInt16(state, 3)) : null;
                    muChanged = true;
                }
                int newActiveSensor = GetSensor(measurementUnit, sensor) != null ? sensor : -1;
                if (muChanged || newActiveSensor != activeSensor)
                {
                    activeSensor = newActiveSensor;
                    sensorChanged = true;
                }
            }
            if (muChanged)
                OnMeasurementUnitChanged();
            if (sensorChanged)
                OnCurrentlyActiveSensorChanged();
        }

        public void SelectSensor(int positionId)
        {
            lock (stateLock)
            {
                Query((byte)CommandsHead.SelectSensor, new byte[] { (byte)positionId });
                activeSensor = GetSensor(measurementUnit, positionId) != null ? positionId : -1;
            }
            OnCurrentlyActiveSensorChanged();
        }

        public void SetLight(double lightPercentage)
        {
            ushort perMille = (ushort)Math.Round(1000 * Math.Max(0, Math.Min(1, lightPercentage)));
            Query((byte)CommandsHead.SetLight, BitConverter.GetBytes(perMille));
        }

        public double GetOptimalToolProtectionForce()
        {
            return toolProtectionFraction * GetNominalForceActiveSensor();
        }

        public double GetOptimalToolProtectionForceDestructiveTest()
        {
            return toolProtectionFractionDestructiveTest * GetNominalForceActiveSensor();
        }

        /// <summary>
        /// Writes the info (a HeadMUInfo) into the memory of the unit in the head and reads the
        /// unit back.
        /// </summary>
        public void SaveMuInfo(BaseMUInfo muInfo)
        {
            byte[] image = MUInfoToImage((HeadMUInfo)muInfo);
            for (int address = 0; address < image.Length; address += WriteImageBytes)
            {
                var data = new byte[BaseCondorCommunication.NrOfDataBytes];
                Array.Copy(BitConverter.GetBytes((ushort)address), 0, data, 0, 2);
                Array.Copy(BitConverter.GetBytes((ushort)image.Length), 0, data, 2, 2);
                Array.Copy(image, address, data, 4, Math.Min(WriteImageBytes, image.Length - address));
                Query((byte)CommandsHead.WriteImage, data);
                if (address % 256 == 0)
                    OnProgressChanged((100 * address) / image.Length, "Writing measurement unit");
            }
            OnProgressChanged(0, "");
            UpdateControllerBoardHeadState();
        }

        /// <summary>
        /// The memory image that holds the info of a unit.
        /// </summary>
        public static byte[] MUInfoToImage(HeadMUInfo muInfo)
        {
            using (var stream = new MemoryStream())
            {
                imageSerializer.Serialize(stream, muInfo);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The info of a unit from its memory image; null when the image holds none.
        /// </summary>
        public static HeadMUInfo ImageToMUInfo(byte[] image)
        {
            try
            {
                using (var stream = new MemoryStream(image))
                {
                    return (HeadMUInfo)imageSerializer.Deserialize(stream);
                }
            }
            catch (InvalidOperationException ex)
            {
                Trace.WriteLine("Cannot read measurement unit image: " + ex.Message);
                return null;
            }
        }

        private IMeasurementUnit ReadMeasurementUnit(int size)
        {
            var image = new byte[size];
            for (int address = 0; address < size; address += BaseCondorCommunication.NrOfDataBytes)
            {
                byte[] reply = Query((byte)CommandsHead.ReadImage, BitConverter.GetBytes((ushort)address));
                Array.Copy(reply, 0, image, address, Math.Min(reply.Length, size - address));
                if (address % 256 == 0)
                    OnProgressChanged((100 * address) / size, "Reading measurement unit");
            }
            OnProgressChanged(0, "");

            HeadMUInfo info = ImageToMUInfo(image);
            if (info == null)
            {
                OnNewErrorMsg("The memory of the measurement unit holds no valid data");
                return null;
            }
            if (muFactory == null)
            {
                Trace.WriteLine(Name + ": no factory for measurement units");
                return null;
            }
            IMeasurementUnit mu = muFactory.GetMeasurementUnit(info);
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: loaded {1}", Name, mu));
            return mu;
        }

        private double GetNominalForceActiveSensor()
        {
            SensorInfo sensor = CurrentlyActiveSensor;
            if (sensor == null || sensor.calibrationInfo == null)
                return 0;
            return sensor.calibrationInfo.nominalValue;
        }

        private static SensorInfo GetSensor(IMeasurementUnit mu, int position)
        {
            if (mu == null || mu.Sensors == null || position < 0 || position >= mu.Sensors.Count)
                return null;
            return mu.Sensors[position];
        }

        private void OnMeasurementUnitChanged()
        {
            var handler = MeasurementUnitChanged;
            if (handler != null)
                handler(this, new MuChangedEventArgs(measurementUnit));
        }

        private void OnCurrentlyActiveSensorChanged()
        {
            var handler = CurrentlyActiveSensorChanged;
            if (handler != null)
                handler(this, new SensorChangedEventArgs(CurrentlyActiveSensor));
        }

        private void OnProgressChanged(int percentage, string text)
        {
            var handler = ProgressChanged;
            if (handler != null)
                handler(this, new ProgressChangedEventArgs(percentage, text));
        }
    }
}
