namespace Selvera.Destiny.LchConversion.MathUtils {
    public static class MatrixMath {
        /// <summary>
        /// Sum of the products of the elements at the same index; both vectors have one length.
        /// </summary>
        public static double DotProduct(double[] left, double[] right) {
            double result = 0.0;
            for(int i = 0; i < left.Length; ++i) {
                result += left[i] * right[i];
            }
            return result;
        }
    }
}
