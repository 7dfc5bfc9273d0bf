using System;
using System.Collections.Generic;
using System.IO;
using WELRORA.CondorCommunicationShared;
using WELRORA.CondorDevices;
using WELRORA.Lib;
using CommandsHead = WELRORA.CondorDevices.CondorControllerBoardHead.CommandsHead;

namespace WELRORA.CondorSimulator
{
    /// <summary>
    /// Simulated head board. The mounted unit is the memory image in Image: read from
    /// ImageFile, or a built-in shear unit with two sensors when no file is given; null means no
    /// unit. Each new image counts as another unit being mounted; a written image is also saved
    /// to ImageFile.
    /// </summary>
    public class SimulateControllerBoardHead : SimulateControllerBoard
    {
        private string imageFile;
        private byte[] image;
        private byte[] writtenImage;
        private byte imageCounter;
        private int activeSensor;
        private ushort light;

        public SimulateControllerBoardHead(int nodeAddress, string type, string version, string date, string serial)
            : base(nodeAddress, type, version, date, serial)
        {
            Image = GetDefaultImage();
        }

        /// <summary>
        /// The file holding the unit's memory image; null or empty for the built-in unit. No unit
        /// is mounted while the file does not exist.
        /// </summary>
        public string ImageFile
        {
            get { return imageFile; }
            set
            {
                imageFile = value;
                if (string.IsNullOrEmpty(value))
                    Image = GetDefaultImage();
                else
                    Image = File.Exists(value) ? File.ReadAllBytes(value) : null;
            }
        }

        /// <summary>
        /// The memory image of the mounted unit (see CondorControllerBoardHead.MUInfoToImage);
        /// null when none is mounted. Setting it mounts that unit with its first sensor active.
        /// </summary>
        public byte[] Image
        {
            get { return image; }
            set
            {
                image = value;
                imageCounter++;
                activeSensor = 0;
            }
        }

        /// <summary>
        /// From 0 (off) to 1.
        /// </summary>
        public double Light
        {
            get { return light / 1000.0; }
        }

        public int ActiveSensor
        {
            get { return activeSensor; }
        }

        public override byte[] Parse(byte command, byte[] data)
        {
            var reply = new byte[BaseCondorCommunication.NrOfDataBytes];
            switch ((CommandsHead)command)
            {
                case CommandsHead.GetState:
                    reply[0] = (byte)(image != null ? CondorControllerBoardHead.StateBits.MeasurementUnitPresent : 0);
                    reply[1] = imageCounter;
                    reply[2] = (byte)activeSensor;
                    Array.Copy(BitConverter.GetBytes((ushort)(image == null ? 0 : image.Length)), 0, reply, 3, 2);
                    Array.Copy(BitConverter.GetBytes(light), 0, reply, 5, 2);
                    break;
                case CommandsHead.ReadImage:
                    int address = BitConverter.ToUInt16(data, 0);
                    if (image != null && address < image.Length)
                        Array.Copy(image, address, reply, 0, Math.Min(reply.Length, image.Length - address));
                    break;
                case CommandsHead.WriteImage:
                    int writeAddress = BitConverter.ToUInt16(data, 0);
                    int size = BitConverter.ToUInt16(data, 2);
                    if (writeAddress == 0)
                        writtenImage = new byte[size];
                    Array.Copy(data, 4, writtenImage, writeAddress, Math.Min(CondorControllerBoardHead.WriteImageBytes, size - writeAddress));
                    if (writeAddress + CondorControllerBoardHead.WriteImageBytes >= size)
                    {
                        Image = writtenImage;
                        if (!string.IsNullOrEmpty(imageFile))
                            File.WriteAllBytes(imageFile, writtenImage);
                    }
                    break;
                case CommandsHead.SelectSensor:
                    activeSensor = data[0];
                    break;
                case CommandsHead.SetLight:
                    light = Math.Min((ushort)1000, BitConverter.ToUInt16(data, 0));
                    break;
                default:
                    return base.Parse(command, data);
            }
            return reply;
        }

        /// <summary>
        /// A shear unit with a 50 N and a 5 N sensor.
        /// </summary>
        private static byte[] GetDefaultImage()
        {
            var info = new MUInfoSMU
            {
                Name = "Shear unit",
                SerialNumber = "SMU0001",
                Sensors = new List<SensorInfo>
                {
                    new SensorInfo { Name = "Shear 50 N", SerialNumber = "S50-0001", V3xSensorType = 2, calibrationInfo = new CalibrationInfoBase { nominalValue = 50 } },
                    new SensorInfo { Name = "Shear 5 N", SerialNumber = "S5-0002", V3xSensorType = 1, calibrationInfo = new CalibrationInfoBase { nominalValue = 5 } },
                },
            };
            return CondorControllerBoardHead.MUInfoToImage(info);
        }
    }
}
