/*
 * Clamps int and double values into an inclusive range. Min is tested before max, so with an
 * inverted range, values below min give min and all others give max.
 */
namespace ShalePlugin.Core
{
    public static class ShaleMath
    {
        public static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }
            return value > max ? max : value;
        }

        /// <summary>
        /// A NaN value fails both comparisons and is returned unchanged.
        /// </summary>
        public static double Clamp(double value, double min, double max)
        {
            if (value < min)
            {
                return min;
            }
            return value > max ? max : value;
        }

        public static double Clamp01(double value) => Clamp(value, 0d, 1d);
    }
}
