/*
 * Small numeric helpers of the scales, the legend and the 3-D charts. NiceCeiling and NiceRound
 * pick "nice" numbers, 1, 2 or 5 times a power of ten: axis and legend steps are
 * NiceRound(NiceCeiling(range) / 11), so a range of 95 gives NiceCeiling 100 and a step of 10.
 */
using System;

namespace Infragistics.Common.Util
{
    public static class MathUtil
    {
        public static double Clamp(double value, double minimum, double maximum)
        {
            return Math.Min(Math.Max(value, minimum), maximum);
        }

        public static double Hypot(double x, double y, double z)
        {
            return Math.Sqrt(x * x + y * y + z * z);
        }

        public static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        public static double Max(double a, double b, double c)
        {
            return Math.Max(a, Math.Max(b, c));
        }

        /// <summary>
        /// The smallest nice number not below the value: 95 gives 100, 0.3 gives 0.5.
        /// </summary>
        public static double NiceCeiling(this double value)
        {
            double power = Math.Pow(10, Math.Floor(Math.Log10(value)));
            double fraction = value / power;
            return (fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10) * power;
        }

        /// <summary>
        /// The nice number nearest the value: 9.09 gives 10, 0.45 gives 0.5.
        /// </summary>
        public static double NiceRound(double value)
        {
            double power = Math.Pow(10, Math.Floor(Math.Log10(value)));
            double fraction = value / power;
            return (fraction < 1.5 ? 1 : fraction < 3 ? 2 : fraction < 7 ? 5 : 10) * power;
        }
    }
}
