/*
 * Float comparisons that treat nearly equal values as equal, using a tolerance that grows with the
 * magnitudes.
 */
using System;

namespace Synotec.Mobile.UI
{
    internal static class FloatUtil
    {
        internal const float EPSILON = 0.00000022204460492503131f;

        public static bool IsCloseTo(this float value1, float value2)
        {
            if (value1 == value2)
                return true;
            // Computed in double. Example: for 1 and 1.000001 the tolerance is (1 + 1 + 10) ×
            // 2.22e-7 ≈ 2.66e-6, which exceeds the difference, so they count as close.
            var type = (Math.Abs(value1) + Math.Abs(value2) + 10) * 2.2204460492503131E-07;
            var num = value1 - value2;
            return -type < num && type > num;
        }

        /// <summary>
        /// Strict comparisons exclude close values, so 1.LessThan(1.000001) is false.
        /// </summary>
        public static bool LessThan(this float value1, float value2) => value1 < value2 && !value1.IsCloseTo(value2);
        public static bool GreaterThan(this float value1, float value2) => value1 > value2 && !value1.IsCloseTo(value2);

        public static bool LessThanOrCloseTo(this float value1, float value2) => value1 < value2 || value1.IsCloseTo(value2);

        public static bool GreaterThanOrCloseTo(this float value1, float value2)
            => value1 > value2 || value1.IsCloseTo(value2);
    }
}
