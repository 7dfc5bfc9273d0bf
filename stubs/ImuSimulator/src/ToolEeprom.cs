// Part of the stand-in for the impact measurement unit's USB controller (see ImuSimulator.cs).
using System;
using WELRORA.ImuConstants;

namespace WELRORA.Stubs
{
    /// <summary>
    /// The EEPROM of the tool on one of the unit's two tool positions; both positions hold a tool.
    /// It starts blank (all 0xFF) and keeps what is written for as long as the stand-in runs.
    /// </summary>
    internal sealed class ToolEeprom
    {
        private readonly byte[] memory = new byte[ImuDefinitions.toolPropertyMaxSize];

        public ToolEeprom()
        {
            for (int i = 0; i < memory.Length; i++)
                memory[i] = 0xFF;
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
