using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WELRORA.TesterCondor
{
    /// <summary>
    /// Calls into the Windows shell.
    /// </summary>
    internal static class NativeMethods
    {
        private const int CSIDL_COMMON_DOCUMENTS = 0x002e;
        private const int MAX_PATH = 260;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwFlags, StringBuilder pszPath);

        /// <summary>
        /// The documents folder shared by all users, e.g. C:\Users\Public\Documents.
        /// </summary>
        public static string GetFolderPathCommonDocuments()
        {
            var path = new StringBuilder(MAX_PATH);
            Marshal.ThrowExceptionForHR(SHGetFolderPath(IntPtr.Zero, CSIDL_COMMON_DOCUMENTS, IntPtr.Zero, 0, path));
            return path.ToString();
        }
    }
}
