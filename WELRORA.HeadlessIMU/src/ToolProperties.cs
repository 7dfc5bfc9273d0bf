/*
 * Holds a pendulum tool's description (header, sensor information, type, flags, geometry, mass and
 * two sets of PID gains) and converts it between this object, a binary dump blob and an XML file.
 * Saving builds the blob field by field, then patches size, checksum and version 259 into its
 * first six bytes. Loading reads the header first and lets its version decide which later fields
 * are present in the blob. The edit window is bound directly to the instance, and ItemIsConnected
 * raises change notifications for the UI.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Xml.Serialization;

using WELRORA.CommunicationsManaged;
using WELRORA.Lib;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU
{
    /// <summary>
    /// Use xml if you can, better for robustnes
    /// </summary>
    [Serializable]
    public class ToolProperties : ITool, INotifyPropertyChanged
    {
        /// <summary>
        /// Byte count passed to Utils.ReadAllBytes when a dump file is loaded.
        /// </summary>
        [XmlIgnore]
        public const int MaxSizeDumpFile = 512;

        /// <summary>
        /// Scale between double gains and their Int16 wire form, e.g. a gain of 0.5 goes out as
        /// 500; gains therefore fit only within about ±32.767. The save also uses it to turn Mass
        /// from kg into grams.
        /// </summary>
        [XmlIgnore]
        public const double PidFactor = 1000; // transmitted as short

        // not transmitted
        [XmlIgnore]
        private bool _itemIsConnected;

        /// <summary>
        /// The header's version chooses the read path in BytesToToolProperties, and its serial
        /// number is Name. On save, its first six bytes are overwritten with size, checksum and
        /// version.
        /// </summary>
        public ToolHeader toolHeader { get; set; }

        public SensorInformation sensorInformation { get; set; }

        public EnPendulumType PendulumType { get; set; }

        public EnToolFlags Flags { get; set; }


        public ulong NrOfMeasurements { get; set; }

        // My new Properties using "SI-Units" !

        /// <summary>Pendulum Length in [m]</summary>
        public double PendulumLength { get; set; }

        /// <summary>Pendulum Mass in [kg]</summary>
        public double Mass { get; set; }

        // >= PENDLE_VERSION.258

        /// <summary>from 258	Inertia of the pendulum</summary>
        public double Inertia { get; set; }

        /// <summary>from 258	Distance of CenterOfGravity to PointOfRotation in [m]</summary>
        public double CenterOfGravity { get; set; }


        /// <summary>
        /// Carries wire data only from version 258 on; older blobs leave the constructor defaults
        /// in place.
        /// </summary>
        public PidParameters PidValuesPendleAccurate { get; set; }
        // from 258	pGain, iGain, dGain each scaled by PidFactor
        // transmitted as short


        public PidParameters PidValuesPendleFast { get; set; }
        // from 258	pGain, iGain, dGain each scaled by PidFactor



        public ToolProperties()
        {
            PendulumLength = 48e-3; // length of pendulum in [m], geometrical center of gravity
            Mass = 38e-3; // Effective mass in [kg]
            Inertia = 0.0;
            // With the default 48 mm length this gives 0.046 m.
            CenterOfGravity = (PendulumLength * 46.0) / 48.0;
            toolHeader = new ToolHeader();
            sensorInformation = new SensorInformation();
            // Set test/default values for PID-Controller
            PidValuesPendleAccurate = IMUInfo.GetDefaultPidValuesPendle();
            PidValuesPendleFast = IMUInfo.GetDefaultPidValuesPendle();
        }

        /// <summary>
        /// DataContext is this instance, so edits in the window write straight into these
        /// properties.
        /// </summary>
        public Window GetWindowEditToolProperties(IToolHolder deviceInfoSaver, int index, Window ownerWindow, MachineParameters machineParameters)
        {
            return new WindowEditToolProperties(deviceInfoSaver, index, ownerWindow, machineParameters) { DataContext = this };
        }

        /// <summary>
        /// Serializes the tool properties into a blob
        /// </summary>
        /// <param name="version">Protocol version</param>
        private byte[] GetBytes(ushort version)
        {
            List<Byte> bytesInfo = new List<byte>();

            bytesInfo.AddRange(toolHeader.GetBytes());
            // The sensor block is encoded with the header's own version, not with the version
            // argument.
            bytesInfo.AddRange(sensorInformation.GetBytes(toolHeader.version));

            bytesInfo.AddRange(BitConverter.GetBytes((Int16)PendulumType));
            bytesInfo.AddRange(BitConverter.GetBytes((Int16)Flags));
            // Written as a 4-byte int but read back as UInt32, so the round trip keeps only the
            // low 32 bits.
            bytesInfo.AddRange(BitConverter.GetBytes((int)NrOfMeasurements));

            // Length goes out in micrometres: 0.048 m becomes 48000.
            bytesInfo.AddRange(BitConverter.GetBytes((Single)(1e6 * PendulumLength)));
            // Mass goes out in grams (0.038 kg becomes 38) and is read back with the factor 0.001.
            bytesInfo.AddRange(BitConverter.GetBytes((Single)(PidFactor * Mass)));
            // Inertia and CenterOfGravity go out unscaled as single-precision floats.
            bytesInfo.AddRange(BitConverter.GetBytes((Single)Inertia));
            bytesInfo.AddRange(BitConverter.GetBytes((Single)CenterOfGravity));

            // PID Controller
            bytesInfo.AddRange(BitConverter.GetBytes((Int16)Math.Round(PidFactor * PidValuesPendleAccurate.pGain)));
            bytesInfo.AddRange(BitConverter.GetBytes((Int16)Math.Round(PidFactor * PidValuesPendleAccurate.iGain)));
            bytesInfo.AddRange(BitConverter.GetBytes((Int16)Math.Round(PidFactor * PidValuesPendleAccurate.dGain)));

            bytesInfo.AddRange(BitConverter.GetBytes((Int16)Math.Round(PidFactor * PidValuesPendleFast.pGain)));
            bytesInfo.AddRange(BitConverter.GetBytes((Int16)Math.Round(PidFactor * PidValuesPendleFast.iGain)));
            bytesInfo.AddRange(BitConverter.GetBytes((Int16)Math.Round(PidFactor * PidValuesPendleFast.dGain)));

            return bytesInfo.ToArray();
        }

        /// <summary>
        /// Create blob and finalize size, checksum and PENDLE_VERSION
        /// </summary>
        /// <returns></returns>
        public byte[] GetBytesSetSizeAndChecksumAndVersion()
        {
            // Bytes 0–5 are placeholders at this point and are filled in below.
            byte[] blob = GetBytes(259);

            // Set correct size in dump
            byte[] sizeInBytes = BitConverter.GetBytes((UInt16)blob.Length);
            byte[] versionBytes = BitConverter.GetBytes((ushort)259);
            blob[0] = sizeInBytes[0];
            blob[1] = sizeInBytes[1];
            // The checksum bytes are zeroed before the CRC runs, so the stored checksum covers the
            // blob with its own two bytes set to zero.
            blob[2] = 0;
            blob[3] = 0;
            blob[4] = versionBytes[0];
            blob[5] = versionBytes[1];

            // Set correct checksum of complete blob
            ushort crcSum = CRCUtils.GetCRC_16(blob, blob.Length);
            byte[] crcSumBytes = BitConverter.GetBytes(crcSum);
            blob[2] = crcSumBytes[0];
            blob[3] = crcSumBytes[1];
            return blob;
        }


        /// <summary>
        /// Starts from constructor defaults, so any field a shorter or older blob does not hold
        /// keeps its default. The consumed byte count is discarded.
        /// </summary>
        public static ToolProperties BytesToToolProperties(byte[] bytes)
        {
            ToolProperties toolProperties = new ToolProperties();
            toolProperties.BytesToToolProperties(bytes, 0);
            return toolProperties;
        }

        /// <summary>
        /// Reads the properties from blob at startAddress and returns the number of bytes read
        /// </summary>
        /// <param name="blob"></param>
        /// <param name="startAddress"></param>
        /// <returns></returns>
        int BytesToToolProperties(byte[] blob, int startAddress)
        {
            int readAddress = startAddress;

            // The header read sits outside the try, so a failure here propagates to the caller
            // instead of being traced.
            readAddress += toolHeader.BytesToToolHeader(blob, readAddress);
            try
            {
                // Version 259 and later carry the whole sensor block; older versions carry only
                // the impact-force calibration data.
                if (toolHeader.version >= 259)
                {
                    readAddress += sensorInformation.BytesToSensorInformation(blob, readAddress, toolHeader.version);
                }
                else
                {
                    readAddress += sensorInformation.calibrationDataImpactForce.BytesToCalibrationData(blob, readAddress, toolHeader.version);
                }

                var typeId = BitConverter.ToUInt16(blob, readAddress);
                readAddress += 2;
                try
                {
                    PendulumType = (EnPendulumType)typeId;
                }
                catch (Exception e)
                {
                    Trace.WriteLine(WELRORA.UtilsManaged.Utils.DescribeException(e));
                    PendulumType = EnPendulumType.None;
                }

                typeId = BitConverter.ToUInt16(blob, readAddress);
                readAddress += 2;
                try
                {
                    Flags = (EnToolFlags)typeId;
                }
                catch (Exception e)
                {
                    Trace.WriteLine(WELRORA.UtilsManaged.Utils.DescribeException(e));
                    Flags = EnToolFlags.None;
                }

                NrOfMeasurements = BitConverter.ToUInt32(blob, readAddress);
                readAddress += 4;

                PendulumLength = 1.0e-6 * BitConverter.ToSingle(blob, readAddress);
                readAddress += 4;
                Mass = 0.001 * BitConverter.ToSingle(blob, readAddress);
                readAddress += 4;

                // Inertia, centre of gravity and both PID gain sets exist only from version 258
                // on.
                if (toolHeader.version >= 258)
                {
                    Inertia = BitConverter.ToSingle(blob, readAddress);
                    readAddress += 4;
                    CenterOfGravity = BitConverter.ToSingle(blob, readAddress);
                    readAddress += 4;

                    // Each gain is the stored Int16 divided by 1000, e.g. 500 becomes 0.5.
                    PidValuesPendleAccurate.pGain = BitConverter.ToInt16(blob, readAddress) / PidFactor;
                    readAddress += 2;
                    PidValuesPendleAccurate.iGain = BitConverter.ToInt16(blob, readAddress) / PidFactor;
                    readAddress += 2;
                    PidValuesPendleAccurate.dGain = BitConverter.ToInt16(blob, readAddress) / PidFactor;
                    readAddress += 2;

                    PidValuesPendleFast.pGain = BitConverter.ToInt16(blob, readAddress) / PidFactor;
                    readAddress += 2;
                    PidValuesPendleFast.iGain = BitConverter.ToInt16(blob, readAddress) / PidFactor;
                    readAddress += 2;
                    PidValuesPendleFast.dGain = BitConverter.ToInt16(blob, readAddress) / PidFactor;
                    readAddress += 2;
                }
            }
            catch (Exception e)
            {
                // A blob that ends too early stops reading here; fields assigned so far keep their
                // values, and the count returned covers only what was read.
                Trace.WriteLine(WELRORA.UtilsManaged.Utils.DescribeException(e));
            }

            return readAddress - startAddress;
        }


        public static ToolProperties LoadFromDumpFile(string file)
        {
            // A null blob makes the whole load return null.
            byte[] blob = Utils.ReadAllBytes(file, MaxSizeDumpFile);
            return (blob != null) ? BytesToToolProperties(blob) : null;
        }


        public void DumpToFile(string fileName)
        {
            byte[] blobToolProperties = GetBytesSetSizeAndChecksumAndVersion();

            // An existing file of that name is overwritten.
            File.WriteAllBytes(fileName, blobToolProperties);
        }



        // INotifyPropertyChanged Members ////////////////////////////////////////////
        [XmlIgnore]
        public bool ItemIsConnected
        {
            get
            {
                return _itemIsConnected;
            }
            set
            {
                // Notification fires only on a real change, so setting the same value twice raises
                // one event.
                if (_itemIsConnected != value)
                {
                    _itemIsConnected = value;
                    OnPropertyChanged("ItemIsConnected");
                }
            }
        }

        #region ITool Members

        [XmlIgnore]
        public string Name
        {
            get
            {
                if (toolHeader != null)
                {
                    // Name is the header's serial number, or null when there is no header.
                    return toolHeader.serialnr;
                }
                else
                {
                    return null;
                }
            }
        }

        #endregion

        #region INotifyProperty members impl

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string name)
        {
            // The handler is copied first, so an unsubscribe between the null check and the call
            // cannot leave a null delegate.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        public bool XmlWrite(string directory)
        {
            // Without a header nothing is written and the method returns false.
            if (Name != null)
            {
                string fileName;
                if (Name.Length > 0)
                {
                    // A serial number such as "A12" gives "Pendle_A12.xml" in the given directory.
                    fileName = Path.Combine(directory, String.Format("Pendle_{0}.xml", Name));
                }
                else
                {
                    // An empty serial number falls back to a timestamped name, so two writes in
                    // the same second target one file.
                    fileName = Path.Combine(directory, String.Format("Pendle_{0}.xml", System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss")));
                }
                Utils.XmlWrite(fileName, this, (XmlAttributeOverrides)null, "Properties of WELRORA Pendulum '" + Name + "'");
                return true;
            }
            return false;
        }
    }
}
