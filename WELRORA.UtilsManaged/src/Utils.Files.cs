using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;

namespace WELRORA.UtilsManaged
{
    public static partial class Utils
    {
        #region folders and files

        static readonly Lazy<string> baseDir = new Lazy<string>(FindBaseDir);

        /// <summary>
        /// The data root: WELRORA under ProgramData when this user may write there, otherwise
        /// under the user's local AppData.
        /// </summary>
        public static string BaseDir
        {
            get { return baseDir.Value; }
        }

        public static string DefaultDirForConfigData
        {
            get { return BaseDir; }
        }

        public static string DefaultDirForLogData
        {
            get { return Path.Combine(BaseDir, "Logfiles"); }
        }

        public static string DefaultDirForMeasurementData
        {
            get { return Path.Combine(BaseDir, "MeasurementData"); }
        }

        /// <summary>
        /// Creates each folder that does not exist yet; empty entries are skipped.
        /// </summary>
        public static void CreateDirectories(params string[] directories)
        {
            foreach (string dir in directories)
            {
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
        }

        /// <summary>
        /// Replaces every character that a file name cannot hold by '_'.
        /// </summary>
        public static string mkValidFileName(string name)
        {
            char[] chars = name.ToCharArray();
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0)
                {
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// The whole file, or null when it is longer than maxSize bytes.
        /// </summary>
        public static byte[] ReadAllBytes(string path, int maxSize)
        {
            if (new FileInfo(path).Length > maxSize)
            {
                Trace.WriteLine(string.Format("{0}'{1}' is larger than {2} bytes, not read", Timestamp, path, maxSize));
                return null;
            }
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// Opens a file, folder or URL through the shell. A failure is traced and, with
        /// showError in a WPF application, also shown.
        /// </summary>
        public static void LaunchUrl(string url, bool showError)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Trace.WriteLine(Timestamp + DescribeExpectedException(ex));
                if (showError && WpfLoaded)
                {
                    ShowLaunchError(url, ex);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ShowLaunchError(string url, Exception ex)
        {
            MessageBox.Show(string.Format("Cannot open '{0}': {1}", url, ex.Message), "Open", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        static string FindBaseDir()
        {
            foreach (Environment.SpecialFolder root in new[] { Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.LocalApplicationData })
            {
                string dir = Path.Combine(Environment.GetFolderPath(root), "WELRORA");
                if (IsWritable(dir))
                {
                    return dir;
                }
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELRORA");
        }

        static bool IsWritable(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllBytes(probe, new byte[0]);
                File.Delete(probe);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }

        #endregion
    }
}
