using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using WELRORA.UtilsManaged;

namespace WELRORA.Lib
{
    /// <summary>
    /// What the main window remembers between runs: the method last chosen for each measurement
    /// unit, by the unit's name.
    /// </summary>
    [Serializable]
    public class DynamicConfig
    {
        public List<LastMethodIndex> LastMethodIndices { get; set; }

        public DynamicConfig()
        {
            LastMethodIndices = new List<LastMethodIndex>();
        }

        /// <summary>
        /// The configuration of the file; an empty one when there is no file yet, null when the
        /// file cannot be read.
        /// </summary>
        public static DynamicConfig fromFile(string file)
        {
            if (!File.Exists(file))
                return new DynamicConfig();
            return XmlUtils.XmlRead<DynamicConfig>(file, (XmlAttributeOverrides)null);
        }

        public void Write(string file)
        {
            Utils.XmlWrite(file, this, null, "WELRORA Dynamic Configuration");
        }

        /// <summary>
        /// The index last chosen for the unit, or -1.
        /// </summary>
        public int GetLastIndex(IMeasurementUnit mu)
        {
            LastMethodIndex entry = Find(mu);
            return entry != null ? entry.Index : -1;
        }

        public void update(IMeasurementUnit mu, int index)
        {
            if (mu == null)
                return;

            LastMethodIndex entry = Find(mu);
            if (entry == null)
            {
                entry = new LastMethodIndex { MuName = mu.Name };
                LastMethodIndices.Add(entry);
            }
            entry.Index = index;
        }

        private LastMethodIndex Find(IMeasurementUnit mu)
        {
            if (mu == null)
                return null;

            foreach (LastMethodIndex entry in LastMethodIndices)
            {
                if (entry.MuName == mu.Name)
                    return entry;
            }
            return null;
        }
    }
}
