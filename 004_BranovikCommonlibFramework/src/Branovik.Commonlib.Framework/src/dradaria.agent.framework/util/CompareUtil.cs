using System;

namespace dradaria.agent.framework.util
{
    public static class CompareUtil
    {
        private const double Tolerance = 1e-9;

        /// <summary>True when two doubles are equal within a small tolerance.</summary>
        public static bool RangeEquals(double a, double b)
        {
            return Math.Abs(a - b) < Tolerance;
        }
    }
}
