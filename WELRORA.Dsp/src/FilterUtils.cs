using System;
using System.Windows;

namespace WELRORA.Dsp
{
    /// <summary>
    /// Helpers for the impact evaluation: peak search, impact window and slicing of force-position
    /// points.
    /// </summary>
    public static class FilterUtils
    {
        /// <summary>
        /// The points from start up to, but not including, endExclusive.
        /// </summary>
        public static Point[] cut(Point[] p, int start, int endExclusive)
        {
            Point[] result = new Point[endExclusive - start];
            Array.Copy(p, start, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// New points with the X of raw and the Y of the filtered values (same index).
        /// </summary>
        public static Point[] ApplyFilteredValues(Point[] raw, double[] y)
        {
            Point[] result = new Point[raw.Length];
            for (int i = 0; i < raw.Length; i++)
            {
                result[i] = new Point(raw[i].X, y[i]);
            }
            return result;
        }

        /// <summary>
        /// The largest value and the index of its first occurrence.
        /// </summary>
        public static void determineMaxValue(double[] x, out int idx, out double max)
        {
            idx = 0;
            max = x[0];
            for (int i = 1; i < x.Length; i++)
            {
                if (x[i] > max)
                {
                    max = x[i];
                    idx = i;
                }
            }
        }

        /// <summary>
        /// The first peak: the largest value seen before the signal first falls more than
        /// fallbackValue below it. Later bounces after such a fall are ignored. With no such fall
        /// (e.g. fallbackValue = Double.MaxValue) this is the plain maximum.
        /// </summary>
        public static void determineMaxValueWithFallbackAlgorithm(double[] x, double fallbackValue, out int idx, out double max)
        {
            idx = 0;
            max = x[0];
            for (int i = 1; i < x.Length; i++)
            {
                if (x[i] > max)
                {
                    max = x[i];
                    idx = i;
                }
                else if (max - x[i] > fallbackValue)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// The impact window around the peak: from the peak outwards while the force stays above
        /// offset (the baseline), taking in the first point on each side that is not above it, so
        /// the integration over the window covers the whole contact. No point lies further than
        /// applicationWidth from the peak's position (Double.MaxValue: no limit). start and end are
        /// valid indices with start &lt;= idxPeak &lt;= end.
        /// </summary>
        public static void GetIndicesValuesToDisplay(Point[] forcePos, int idxPeak, double applicationWidth, double offset, out int start, out int end)
        {
            double xPeak = forcePos[idxPeak].X;

            start = idxPeak;
            while (start > 0 && Math.Abs(forcePos[start - 1].X - xPeak) <= applicationWidth)
            {
                start--;
                if (forcePos[start].Y <= offset)
                {
                    break;
                }
            }
            end = idxPeak;
            while (end < forcePos.Length - 1 && Math.Abs(forcePos[end + 1].X - xPeak) <= applicationWidth)
            {
                end++;
                if (forcePos[end].Y <= offset)
                {
                    break;
                }
            }
        }
    }
}
