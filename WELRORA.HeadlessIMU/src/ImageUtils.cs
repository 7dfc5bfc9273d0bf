using System;
using System.Drawing;
using System.Windows;
using System.Windows.Media.Imaging;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU;

public static class ImageUtils
{
    /// <summary>
    /// Perform a buffer clear to the given color
    /// </summary>
    /// <param name="writeableBitmap">the WritableBitmap to clear</param>
    /// <param name="pixelWidth">__writeableBitmap.PixelWidth</param>
    /// <param name="pixelHeight">__writeableBitmap.PixelHeight</param>
    /// <param name="color">color value as int</param>
    /// <param name="bytesPerPixel">__bytesPerPixel e.g. 3</param>
    public static unsafe void Clear( WriteableBitmap writeableBitmap, int pixelWidth, int pixelHeight, int color, int bytesPerPixel )
    {
        // Columns outer and rows inner walk the buffer down each column, one stride per step,
        // rather than along memory.
        for ( int x = 0; x < pixelWidth; x++ )
        {
            for ( int y = 0; y < pixelHeight; y++ )
            {
                // The caller must hold Lock() because nothing here takes it.
                DrawPixel( writeableBitmap, x, y, color, bytesPerPixel );
            }
        }
    }

    /// <summary>
    /// Draw single pixel into writeableBitmap.BackBuffer
    /// </summary>
    /// <param name="writeableBitmap"></param>
    /// <param name="color">color value as int</param>
    public static unsafe void DrawPixel( WriteableBitmap writeableBitmap, int column, int row, int color, int bytesPerPixel )
    {
        // No bounds check: column and row must lie inside the bitmap, and the caller must hold
        // Lock() and mark the dirty region. The address is taken at full pointer width, and only
        // the pixel's own bytes of color are written, lowest byte first.
        byte* pBackBuffer = (byte*)writeableBitmap.BackBuffer + row * writeableBitmap.BackBufferStride + column * bytesPerPixel;
        for ( int i = 0; i < bytesPerPixel; i++ )
            pBackBuffer[i] = (byte)(color >> (8 * i));
    }

    /// <summary>
    /// Draw single pixel into writeableBitmap.BackBuffer by using Lock()/Unlock()
    /// </summary>
    /// <param name="writeableBitmap"></param>
    /// <param name="color">color value as int</param>
    public static void DrawPixelWithLock( WriteableBitmap writeableBitmap, int column, int row, int color, int bytesPerPixel )
    {
        try
        {
            writeableBitmap.Lock();
            DrawPixel( writeableBitmap, column, row, color, bytesPerPixel );
            // Marks only the 1x1 pixel that changed, so WPF re-renders just that area after
            // Unlock().
            writeableBitmap.AddDirtyRect( new Int32Rect( column, row, 1, 1 ) );
            // Unlock sits inside the try, so after an AccessViolationException the bitmap stays
            // locked.
            writeableBitmap.Unlock();
        }
        catch ( AccessViolationException e )
        {
            Utils.HandleExpectedException( e, true );
        }
    }

    public static void DrawCrosshair( WriteableBitmap writeableBitmap, double midPointX, double midPointY, double angle, int color, int bytesPerPixel )
    {
        int midX = (int)Math.Round( midPointX );
        int midY = (int)Math.Round( midPointY );
        //try to figure out horizontal or vertical line by angle
        if ( (int)Math.Round( angle ) % 90 == 0 )
        {
            //we know it is the "normal" crosshair, not the thick black and white arrows
            //horizontal axis
            DrawHorizontalLine( writeableBitmap, midY, 0, writeableBitmap.PixelWidth, color, bytesPerPixel );
            //vertical axis
            DrawVerticalLine( writeableBitmap, midX, 0, writeableBitmap.PixelHeight, color, bytesPerPixel );
            return;
        }

        // This wraps the WPF back buffer as a 24-bit GDI+ bitmap without copying, so GDI+ draws
        // straight into WPF memory; the buffer must really be 24 bpp and locked by the caller.
        using ( System.Drawing.Bitmap bmp = new( writeableBitmap.PixelWidth, writeableBitmap.PixelHeight, writeableBitmap.BackBufferStride,
            System.Drawing.Imaging.PixelFormat.Format24bppRgb, writeableBitmap.BackBuffer ) )
        {
            using ( Graphics g = Graphics.FromImage( bmp ) )
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                using var pen = new System.Drawing.Pen( System.Drawing.Color.FromArgb( 255, System.Drawing.Color.FromArgb( color ) ) );
                // Slope of the first axis in image coordinates. Example: angle 45 gives m = 1, and
                // with midpoint (100, 50) c = -50, so the line runs from (0, -50) to (width, width
                // - 50); GDI+ clips the parts outside.
                double m = Math.Tan( angle * Math.PI / 180 );
                double c = midPointY - m * midPointX;
                double x1 = 0;
                double y1 = c;
                double x2 = writeableBitmap.PixelWidth;
                double y2 = m * writeableBitmap.PixelWidth + c;
                g.DrawLine( pen,
                    (int)Math.Round( x1 ), (int)Math.Round( y1 ), (int)Math.Round( x2 ), (int)Math.Round( y2 ) );

                // The second axis is perpendicular; its ends are found where it meets the top (y =
                // 0) and bottom (y = height) edges instead of the sides.
                double m2 = Math.Tan( (90 + angle) * Math.PI / 180 );
                double c2 = midPointY - m2 * midPointX;

                double x3 = -c2 / m2;
                double y3 = 0;

                // m2 is near zero only when angle is near a multiple of 90, which the early return
                // above already handles, so these divisions stay finite.
                double x4 = (writeableBitmap.PixelHeight - c2) / m2;
                double y4 = writeableBitmap.PixelHeight;

                g.DrawLine( pen,
                    (int)Math.Round( x3 ), (int)Math.Round( y3 ),
                    (int)Math.Round( x4 ), (int)Math.Round( y4 ) );
            }  //using g
        }  //using bmp
    }

    /// <summary>
    /// Draws rows y0 up to but not including y1; x and the row range must lie inside the bitmap.
    /// </summary>
    public static unsafe void DrawVerticalLine( WriteableBitmap writeableBitmap, int x, int y0, int y1, int color, int bytesPerPixel )
    {
        for ( int y = y0; y < y1; y++ )
        {
            DrawPixel( writeableBitmap, x, y, color, bytesPerPixel );
        }
    }

    public static unsafe void DrawHorizontalLine( WriteableBitmap writeableBitmap, int y, int x0, int x1, int color, int bytesPerPixel )
    {
        for ( int x = x0; x < x1; x++ )
        {
            DrawPixel( writeableBitmap, x, y, color, bytesPerPixel );
        }
    }
}  //public static class ImageUtils
