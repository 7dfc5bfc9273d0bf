using System;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WELRORA.UtilsManaged
{
    public static partial class Utils
    {
        #region images

        /// <summary>
        /// Save dialog filter for the formats SaveBitmapSource writes.
        /// </summary>
        public const string ImageFileFilterChooseSave =
            "JPEG image (*.jpg)|*.jpg|PNG image (*.png)|*.png|Bitmap (*.bmp)|*.bmp|GIF image (*.gif)|*.gif|TIFF image (*.tif)|*.tif";

        /// <summary>
        /// Renders the visual as it is on screen into a bitmap at the screen's resolution. With
        /// whiteBackground, transparent parts come out white instead of black in formats without
        /// transparency.
        /// </summary>
        public static BitmapSource CaptureScreen(Visual target, bool whiteBackground)
        {
            Rect bounds = VisualTreeHelper.GetDescendantBounds(target);
            double scaleX = 1.0;
            double scaleY = 1.0;
            PresentationSource source = PresentationSource.FromVisual(target);
            if (source != null && source.CompositionTarget != null)
            {
                scaleX = source.CompositionTarget.TransformToDevice.M11;
                scaleY = source.CompositionTarget.TransformToDevice.M22;
            }
            var bitmap = new RenderTargetBitmap(
                Math.Max(1, (int)Math.Ceiling(bounds.Width * scaleX)),
                Math.Max(1, (int)Math.Ceiling(bounds.Height * scaleY)),
                96.0 * scaleX, 96.0 * scaleY, PixelFormats.Pbgra32);
            var drawing = new DrawingVisual();
            using (DrawingContext context = drawing.RenderOpen())
            {
                var area = new Rect(bounds.Size);
                if (whiteBackground)
                {
                    context.DrawRectangle(Brushes.White, null, area);
                }
                context.DrawRectangle(new VisualBrush(target), null, area);
            }
            bitmap.Render(drawing);
            return bitmap;
        }

        /// <summary>
        /// Saves the bitmap in the format its file extension names; quality (1-100) applies to
        /// JPEG, the format for any other extension.
        /// </summary>
        public static void SaveBitmapSource(string path, BitmapSource bitmap, int quality)
        {
            BitmapEncoder encoder;
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".png": encoder = new PngBitmapEncoder(); break;
                case ".bmp": encoder = new BmpBitmapEncoder(); break;
                case ".gif": encoder = new GifBitmapEncoder(); break;
                case ".tif":
                case ".tiff": encoder = new TiffBitmapEncoder(); break;
                default: encoder = new JpegBitmapEncoder { QualityLevel = Math.Max(1, Math.Min(100, quality)) }; break;
            }
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream stream = File.Create(path))
            {
                encoder.Save(stream);
            }
        }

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
    }
}
