/*
 * Maps a sensor type number to a fixed table entry that holds its display name, its force range in
 * newtons and its kind of sensor. Find scans the table and returns the entry whose Code matches,
 * or null. The two public lookups build on it: for a number that is not listed, one falls back to
 * a formatted text and the other to zeroed outputs and false. SensorInfo.HumanReadableTypeName
 * gets its name through GetHumanReadableTypeName.
 */
using System.Collections;
using System.Globalization;

namespace WELRORA.Lib
{
    /// <summary>
    /// The force sensor types this program knows, by the type number stored in a sensor's
    /// EEPROM.
    /// </summary>
    public static class SensorTypeInfo
    {
        /// <summary>
        /// Code and Name are properties, while the range and the kind are plain fields;
        /// ListOfPredefinedSensorTypes hands out these table objects themselves.
        /// </summary>
        public class Entry
        {
            public int Code { get; set; }
            public string Name { get; set; }
            public double MinValueInNewton;
            public double MaxValueInNewton;
            public SensorType SensorType;
        }

        /// <summary>
        /// Codes are unique but not contiguous (0–3, 11–13, 21), so lookups go through Find rather
        /// than indexing. Each minimum is one hundredth of its maximum, for example 0.05 N for the
        /// 5 N shear sensor.
        /// </summary>
        private static readonly Entry[] predefined =
        {
            new Entry { Code = 0, Name = "None", MinValueInNewton = 0, MaxValueInNewton = 0, SensorType = SensorType.None },
            new Entry { Code = 1, Name = "Shear 5 N", MinValueInNewton = 0.05, MaxValueInNewton = 5, SensorType = SensorType.Shear },
            new Entry { Code = 2, Name = "Shear 50 N", MinValueInNewton = 0.5, MaxValueInNewton = 50, SensorType = SensorType.Shear },
            new Entry { Code = 3, Name = "Shear 500 N", MinValueInNewton = 5, MaxValueInNewton = 500, SensorType = SensorType.Shear },
            new Entry { Code = 11, Name = "Pull 1 N", MinValueInNewton = 0.01, MaxValueInNewton = 1, SensorType = SensorType.Pull },
            new Entry { Code = 12, Name = "Pull 10 N", MinValueInNewton = 0.1, MaxValueInNewton = 10, SensorType = SensorType.Pull },
            new Entry { Code = 13, Name = "Pull 100 N", MinValueInNewton = 1, MaxValueInNewton = 100, SensorType = SensorType.Pull },
            new Entry { Code = 21, Name = "Impact 2000 N", MinValueInNewton = 20, MaxValueInNewton = 2000, SensorType = SensorType.Impact },
        };

        /// <summary>
        /// Linear search that returns the first entry with a matching Code, or null for a number
        /// such as 4 or a negative one.
        /// </summary>
        private static Entry Find(int sensorType)
        {
            foreach (Entry entry in predefined)
            {
                if (entry.Code == sensorType)
                    return entry;
            }
            return null;
        }

        public static string GetHumanReadableTypeName(int sensorType)
        {
            Entry entry = Find(sensorType);
            if (entry != null)
                return entry.Name;
            // An unknown number still yields text, so this method never returns null; for example,
            // 7 gives "Unknown sensor type 7".
            return string.Format(CultureInfo.InvariantCulture, "Unknown sensor type {0}", sensorType);
        }

        /// <summary>
        /// The range and kind of a known sensor type; false, with all outs zero or empty, for an
        /// unknown one.
        /// </summary>
        public static bool GetSensorValuesInNewton(int sensorType, out double minValueInNewton, out double maxValueInNewton,
            out string sensorName, out SensorType type)
        {
            Entry entry = Find(sensorType);
            if (entry == null)
            {
                minValueInNewton = 0;
                maxValueInNewton = 0;
                sensorName = null;
                type = SensorType.None;
                return false;
            }
            minValueInNewton = entry.MinValueInNewton;
            maxValueInNewton = entry.MaxValueInNewton;
            sensorName = entry.Name;
            type = entry.SensorType;
            return true;
        }

        /// <summary>
        /// The known sensor types, for choosing one by its Name; Code is the type number.
        /// </summary>
        public static IEnumerable ListOfPredefinedSensorTypes
        {
            // Returns the array typed as IEnumerable, and each item is an Entry.
            get { return predefined; }
        }
    }
}
