using System;

namespace Selvera.Destiny.LchConversion.MathUtils {
    /// <summary>
    /// Float comparisons that treat values within a tolerance of each other as equal.
    /// </summary>
    public static class FloatMath {
        public static bool IsGreater(float value, float other, float tolerance) {
            return value - other > tolerance;
        }

        public static bool IsLessOrEqual(float value, float other, float tolerance) {
            return value - other <= tolerance;
        }

        public static bool IsEqual(float value, float other, float tolerance) {
            return Math.Abs(value - other) <= tolerance;
        }
    }
}
