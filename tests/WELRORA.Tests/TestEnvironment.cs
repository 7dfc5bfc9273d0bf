using System;
using System.IO;

namespace WELRORA.Tests
{
    /// <summary>
    /// What the tests need of the surroundings the program has under WPF on Windows.
    /// </summary>
    static class TestEnvironment
    {
        static TestEnvironment()
        {
            // WPF registers the pack scheme of resource URIs; the tests run without WPF.
            if (!UriParser.IsKnownScheme("pack"))
            {
                UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
            }
        }

        /// <summary>
        /// A new empty folder under the temp folder.
        /// </summary>
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "WELRORA.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
