using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using WELRORA.UtilsManaged;

namespace WELRORA.TesterCondor
{
    /// <summary>
    /// The axis data of the V3x configuration. The factory defaults of a tester type ship with
    /// the program (V3x\FactoryDefaults_{type}.xml beside this assembly); the user defaults of a
    /// tester id lie in the V3x folder of basedir (V3x\UserDefaults_{id}.xml). Each file holds a
    /// list of V3xAxisData; data read later replaces the data of the same axis read before.
    /// </summary>
    [ComVisible(false)]
    public class V3xConfigurationData
    {
        private readonly string basedir;
        private readonly List<V3xAxisData> axes = new List<V3xAxisData>();

        public V3xConfigurationData(string basedir)
        {
            this.basedir = basedir;
        }

        public IEnumerable<V3xAxisData> Axes
        {
            get { return axes; }
        }

        /// <summary>
        /// False when the program has no factory defaults for the type.
        /// </summary>
        public bool ReadFactoryDefaults(int type)
        {
            // CodeBase, not Location: the folder the assembly was loaded from, also when it runs
            // from a shadow copy.
            string programDir = Path.GetDirectoryName(new Uri(typeof(V3xConfigurationData).Assembly.CodeBase).LocalPath);
            return Read(Path.Combine(programDir, "V3x", string.Format(CultureInfo.InvariantCulture, "FactoryDefaults_{0}.xml", type)));
        }

        /// <summary>
        /// False when basedir holds no user defaults for the id.
        /// </summary>
        public bool ReadUserDefaults(int id)
        {
            return Read(Path.Combine(basedir, "V3x", string.Format(CultureInfo.InvariantCulture, "UserDefaults_{0}.xml", id)));
        }

        private bool Read(string file)
        {
            if (!File.Exists(file))
            {
                Trace.WriteLine(string.Format("No V3x configuration data '{0}'", file));
                return false;
            }
            List<V3xAxisData> read = XmlUtils.XmlRead<List<V3xAxisData>>(file, null /*overrides*/);
            if (read == null)
                return false;
            foreach (V3xAxisData axis in read)
            {
                axes.RemoveAll(a => a.Nr == axis.Nr);
                axes.Add(axis);
            }
            return true;
        }
    }
}
