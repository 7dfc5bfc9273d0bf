/*
 * Describes a tool's EEPROM header and converts it to and from bytes. ToolHeader.GetBytes writes
 * size, checksum, version, the fixed-width serial number and name, the tool type and a Clarion
 * manufacturing date. BytesToToolHeader reads the same fields after rejecting erased, wrongly
 * sized or CRC-failing buffers, throwing a separate ToolHeaderReadException subtype for each case.
 * Reading depends on the version, because headers older than 1.3 carry two extra bytes before the
 * tool type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Diagnostics;
using WELRORA.CommunicationsManaged;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU
{
    [Serializable]
    public class WelroraHeader
    {
        public ushort size { get; set; }

        public ushort checksum { get; set; }

        public ushort version { get; set; }
        [XmlIgnore]
        public string humanReadableVersion 
        {
            get
            {
                // The high byte is the major number and the low byte the minor number, so 0x0103
                // gives "1.3".
                return string.Format("{0}.{1}", version >> 8, version & 0xFF);
            }
        }
        public string serialnr { get; set; }

        public string name { get; set; }

    }

    [Serializable]
    public class ToolHeader : WelroraHeader
    {
        [XmlIgnore]
        public const ushort version_001_000 = 0x0100;
        [XmlIgnore]
        public const ushort version_001_001 = 0x0101;
        [XmlIgnore]
        public const ushort version_001_002 = 0x0102;
        [XmlIgnore]
        public const ushort version_001_003 = 0x0103;
        [XmlIgnore]
        public const ushort NewestVersion = version_001_003; // highest version of the is Version 1.3

        /// <summary>
        /// Byte widths of serialnr and name in the blob; writing and reading must use the same
        /// widths.
        /// </summary>
        private const int sizeOfSerialString = 8;
        private const int sizeOfName = 16;

        public ushort toolType { get; set; }  // from TOOL_TYPE, e.g. HVM, TVM, sind the delivered tools

        public DateTime manufacturingDate { get; set; }

        /// <summary>
        /// size and checksum stay 0 here. GetBytes writes them as they are and computes neither.
        /// </summary>
        public ToolHeader()
        {
            version = NewestVersion;
            serialnr = "--------";  // 8 characters
            name = "No named tool"; 
            toolType = 0;
            manufacturingDate = DateTime.Now;
        }

        /// <summary>
        /// Layout, when MyBitConverter returns the requested widths: size at 0, checksum at 2,
        /// version at 4, serialnr at 6-13, name at 14-29, toolType at 30 and date at 32, 36 bytes
        /// in all.
        /// </summary>
        public byte[] GetBytes()
        {
            List<byte> blob = new List<byte>();
            blob.AddRange(BitConverter.GetBytes(size));
            blob.AddRange(BitConverter.GetBytes(checksum));
            blob.AddRange(BitConverter.GetBytes(version));
            
            blob.AddRange(MyBitConverter.GetBytes(serialnr, sizeOfSerialString, (byte)' ')); 
            blob.AddRange(MyBitConverter.GetBytes(name, sizeOfName, (byte)' '));
            blob.AddRange(BitConverter.GetBytes(toolType)); 
            
            long manufacturingDateField = ClarionDateTime.ToClarionDateField(manufacturingDate);
            blob.AddRange(BitConverter.GetBytes((uint)manufacturingDateField)); 

            return blob.ToArray();
        }

        public int BytesToToolHeader(byte[] blob, int startAddress)
        {
            int address = startAddress;

            // Blank Eeprom (Flash) is filled with 0xFF
            if ((blob[0] == 0xFF) && (blob[1] == 0xFF))
            {
                throw new ToolBlankEepromException("The eeprom is erased");
            }

            size = BitConverter.ToUInt16(blob, address); 
            address += 2;

            // The same value is later passed to GetCRC_16 as the length, so it must not exceed the
            // buffer.
            if( size < 2 || size > blob.Length)
            {
                throw new HeaderSizeException( string.Format( "ToolHeader size = {0}. Not a properly configured ToolHeader.", size));
            }

            // to calculate the checksum we have to set the first two bytes to 0 before doing the checksum calculation
            checksum = BitConverter.ToUInt16(blob, address);
            // The caller's buffer keeps these zeros after the method returns.
            blob[address] = 0;
            blob[address + 1] = 0;
            UInt16 calculatedChecksum = CRCUtils.GetCRC_16(blob, size);
            if (checksum != calculatedChecksum)
            {
                // A mismatch is classified by the first two bytes: 0xFE 0xFE leads to
                // PendleNotMountedException and 0xFC 0xFD to I2CWireException. Any other mismatch
                // throws unless the IgnoreChecksumErrorPendulum setting is on; in that case it is
                // only traced and reading continues.
                if ((blob[0] == 0xFE) && (blob[1] == 0xFE))
                {
                    throw new PendleNotMountedException(string.Format("Checksum error in Toolheader, size = {0}. The pendulum is probably not mounted.", size));
                }
                else if ((blob[0] == 0xFC) && (blob[1] == 0xFD))
                {
                    throw new I2CWireException(string.Format("Checksum error in Toolheader, size = {0}. Possibly a wiring problem in the I2C circuit", size));
                }
                else
                {
                    Properties.Settings settings = Properties.Settings.Default;
                    if (settings.IgnoreChecksumErrorPendulum)
                    {
                        Trace.WriteLine(string.Format("Checksum error in Toolheader, size = {0}", size));
                    }
                    else
                    {
                        throw new ToolHeaderChecksumException("Checksum error in Toolheader");
                    }
                }
            }
            address += 2;

            version = BitConverter.ToUInt16(blob, address); address += 2;
            serialnr = Utils.bytes2string(blob, address, sizeOfSerialString).Trim(); address += sizeOfSerialString;
            name = Utils.bytes2string(blob, address, sizeOfName).Trim(); address += sizeOfName;
            // Versions before 1.3 have two extra bytes before toolType. For 0x0102, toolType is
            // read at offset 32 and the method returns 38 instead of 36.
            if (version < version_001_003)
            {
                address += 2;
            }
            toolType = BitConverter.ToUInt16( blob, address); address += 2;
            uint manufacturingDateField = BitConverter.ToUInt32(blob, address); address += 4;
            manufacturingDate = ClarionDateTime.FromClarionDateField(manufacturingDateField);

            return address - startAddress;
        }
    }


}
