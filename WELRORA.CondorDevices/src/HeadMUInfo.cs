using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using WELRORA.Lib;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// What the memory of a head-mounted measurement unit holds: its name, serial number and
    /// sensors. The class of the info tells the kind of unit.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(MUInfoIMU))]
    [XmlInclude(typeof(MUInfoRMU))]
    [XmlInclude(typeof(MUInfoPMU))]
    [XmlInclude(typeof(MUInfoSMU))]
    public abstract class HeadMUInfo : BaseMUInfo
    {
        protected HeadMUInfo()
        {
            Sensors = new List<SensorInfo>();
        }

        public string Name { get; set; }

        public string SerialNumber { get; set; }

        /// <summary>
        /// The sensors by position; the head selects one of them.
        /// </summary>
        public List<SensorInfo> Sensors { get; set; }
    }
}
