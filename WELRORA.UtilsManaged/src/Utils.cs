using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;

namespace WELRORA.UtilsManaged
{
    /// <summary>
    /// Helpers shared by all parts: tracing, exception reports, XML files, byte dumps and small
    /// WPF conveniences. The WPF ones run only where WPF is loaded.
    /// </summary>
    public static class Utils
    {
        #region logging

        public static string Timestamp
        {
            get { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ", System.Globalization.CultureInfo.InvariantCulture); }
        }

        public static void DisplayHeader(string header)
        {
            Trace.WriteLine(Timestamp + "==== " + header + " ====");
        }

        public static string GetFunctionCallDescription(object sender, string methodName)
        {
            return (sender == null ? "" : sender.GetType().Name + ".") + methodName;
        }

        public static void LogFunctionCall(object sender, string methodName)
        {
            Trace.WriteLine(Timestamp + GetFunctionCallDescription(sender, methodName));
        }

        #endregion

        #region exceptions

        public static event EventHandler<ApplicationExceptionEventArgs> ApplicationExceptionOccurred;

        public static string DescribeException(this Exception ex)
        {
            var sb = new StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                sb.AppendLine(string.Format("{0}: {1}", e.GetType().FullName, e.Message));
                sb.AppendLine(e.StackTrace);
            }
            return sb.ToString();
        }

        public static string DescribeExpectedException(Exception ex)
        {
            return string.Format("Expected exception {0}: {1}", ex.GetType().Name, ex.Message);
        }

        /// <summary>
        /// Traces the exception, tells the listeners of ApplicationExceptionOccurred and, in a WPF
        /// application, shows it.
        /// </summary>
        public static void HandleException(this Exception ex)
        {
            Trace.WriteLine(Timestamp + DescribeException(ex));
            ApplicationExceptionOccurred?.Invoke(null, new ApplicationExceptionEventArgs(ex));
            if (WpfLoaded)
            {
                ShowException(ex);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ShowException(Exception ex)
        {
            if (Application.Current != null)
            {
                MessageBox.Show(ex.Message, ex.GetType().Name, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// True in a process that has loaded WPF; tests under Mono have none.
        /// </summary>
        static bool WpfLoaded
        {
            get { return AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "PresentationFramework"); }
        }

        #endregion

        #region XML

        public static void XmlWrite(XmlSerializer xmlSerializer, string path, object data, string comment)
        {
            var settings = new XmlWriterSettings { Indent = true };
            using (XmlWriter writer = XmlWriter.Create(path, settings))
            {
                writer.WriteStartDocument();
                if (!string.IsNullOrEmpty(comment))
                {
                    writer.WriteComment(comment);
                }
                xmlSerializer.Serialize(writer, data);
            }
        }

        #endregion

        #region bytes

        public static string byteArray2a(byte[] data)
        {
            return data == null ? "null" : byteArray2a(data, 0, data.Length);
        }

        public static string byteArray2a(byte[] data, int offset, int count)
        {
            return string.Join(" ", data.Skip(offset).Take(count).Select(b => b.ToString("X2")));
        }

        public static string byteArray2aWithExplicitLength(byte[] data, int length)
        {
            return string.Format("[{0}] {1}", length, byteArray2a(data, 0, Math.Min(length, data.Length)));
        }

        /// <summary>
        /// Writes the ASCII characters of s into dest[offset..offset+count), padding the rest.
        /// </summary>
        public static void string2bytes(byte[] dest, int offset, int count, string s, byte pad)
        {
            for (int i = 0; i < count; i++)
            {
                dest[offset + i] = s != null && i < s.Length ? (byte)s[i] : pad;
            }
        }

        #endregion

        #region images

        /// <summary>
        /// Saves the image in the format its file extension names (jpg, png, bmp, gif, wmf).
        /// </summary>
        public static void SaveImage(string path, System.Drawing.Image image)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".png": image.Save(path, ImageFormat.Png); break;
                case ".bmp": image.Save(path, ImageFormat.Bmp); break;
                case ".gif": image.Save(path, ImageFormat.Gif); break;
                case ".wmf": image.Save(path, ImageFormat.Wmf); break;
                default: image.Save(path, ImageFormat.Jpeg); break;
            }
        }

        /// <summary>
        /// Loads an image from a WPF resource; throws IOException when there is none.
        /// </summary>
        public static System.Drawing.Image GetImageFromResource(Uri uri)
        {
            if (!WpfLoaded)
            {
                throw new IOException("No WPF resources in this process: " + uri);
            }
            return ImageFromWpfResource(uri);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static System.Drawing.Image ImageFromWpfResource(Uri uri)
        {
            var info = Application.GetResourceStream(uri);
            if (info == null)
            {
                throw new IOException("No resource " + uri);
            }
            return System.Drawing.Image.FromStream(info.Stream);
        }

        #endregion

        #region WPF

        public static void CopyWindowStyle(Window target, Window source)
        {
            if (source == null)
            {
                return;
            }
            target.Icon = source.Icon;
            target.Style = source.Style;
            target.FontFamily = source.FontFamily;
            target.FontSize = source.FontSize;
        }

        #endregion
    }
}
