// Part of the stand-in for the impact measurement unit's USB controller (see ImuSimulator.cs).
using System;
using System.IO;
using System.Text;
using WELRORA.ImuConstants;
using WELRORA.UtilsManaged;

namespace WELRORA.Stubs
{
    /// <summary>
    /// The EEPROM of the tool on one of the unit's two tool positions; both positions hold a tool.
    /// It starts as the tool is delivered, programmed with the tool's properties (below), and
    /// keeps what is written for as long as the stand-in runs; addresses past the image read as
    /// erased (0xFF).
    /// </summary>
    internal sealed class ToolEeprom
    {
        private const ushort toolPropertiesVersion = 0x0103;
        private const double pidFactor = 1000;

        private readonly byte[] memory = new byte[ImuDefinitions.toolPropertyMaxSize];

        /// <summary>
        /// A tool as delivered: the header (serial number, name, tool type, manufacturing date),
        /// the calibration of its force sensor, its pendulum's type, length and mass and the
        /// default PID gains, laid out as the host's tool properties (version 1.3, little-endian,
        /// forces in gram-force, length in µm, mass in g) with their CRC-16.
        /// </summary>
        public ToolEeprom(string serialNumber, string name, ushort pendulumType, double pendulumLength, double mass, double forcePerCount)
        {
            for (int i = 0; i < memory.Length; i++)
                memory[i] = 0xFF;

            var image = new MemoryStream();
            var writer = new BinaryWriter(image);
            DateTime delivered = DateTime.Today;
            writer.Write((ushort)0);                                        // size and CRC, set below
            writer.Write((ushort)0);
            writer.Write(toolPropertiesVersion);
            writer.Write(Encoding.ASCII.GetBytes(serialNumber.PadRight(8).Substring(0, 8)));
            writer.Write(Encoding.ASCII.GetBytes(name.PadRight(16).Substring(0, 16)));
            writer.Write(pendulumType);                                     // tool type
            writer.Write((uint)ClarionDateTime.ToClarionDateField(delivered));

            writer.Write((ushort)21);                                       // impact force sensor
            ClarionDateTime.ToClarionDateAndTimeField(delivered, out uint date, out uint time);
            writer.Write(time);
            writer.Write(date);
            writer.Write((uint)ClarionDateTime.ToClarionDateField(delivered.AddYears(1)));
            writer.Write((ushort)1);                                        // calibrated by
            foreach (double force in new[] { 100.0, 100.0, 100.0 })         // nominal, maximal, range [N]
                writer.Write((float)(force / SiUnitsBase.NewtonPerGramForce));
            writer.Write(0.01f);                                            // accuracy
            writer.Write(0f);                                               // wait time
            writer.Write((ushort)365);                                      // days between calibrations
            writer.Write((byte)0);                                          // first order: factor 1 · counts
            foreach (double factor in new[] { 0, forcePerCount, 0, 0 })
                writer.Write(factor / SiUnitsBase.NewtonPerGramForce);

            writer.Write((short)pendulumType);
            writer.Write((short)1);                                         // it has a sensor
            writer.Write(0);                                                // measurements made
            writer.Write((float)(1e6 * pendulumLength));
            writer.Write((float)(1e3 * mass));
            writer.Write(0f);                                               // inertia
            writer.Write((float)(pendulumLength * 46 / 48));                // centre of gravity
            for (int set = 0; set < 2; set++)                               // accurate and fast
            {
                writer.Write((short)(pidFactor * 2));
                writer.Write((short)(pidFactor * 0.05));
                writer.Write((short)(pidFactor * 0.5));
            }
            writer.Flush();

            byte[] bytes = image.ToArray();
            Array.Copy(BitConverter.GetBytes((ushort)bytes.Length), bytes, 2);
            Array.Copy(BitConverter.GetBytes(CRCUtils.GetCRC_16(bytes, bytes.Length)), 0, bytes, 2, 2);
            Write(0, bytes, 0, bytes.Length);
        }

        /// <summary>
        /// n bytes from address on; addresses past the end read as 0xFF.
        /// </summary>
        public byte[] Read(int address, int n)
        {
            byte[] data = new byte[n];
            for (int i = 0; i < n; i++)
                data[i] = address + i < memory.Length ? memory[address + i] : (byte)0xFF;
            return data;
        }

        /// <summary>
        /// Stores n bytes of data, taken from offset on, at address; bytes past the end are lost.
        /// </summary>
        public void Write(int address, byte[] data, int offset, int n)
        {
            int count = Math.Min(n, Math.Min(data.Length - offset, memory.Length - address));
            if (count > 0)
                Array.Copy(data, offset, memory, address, count);
        }
    }
}
