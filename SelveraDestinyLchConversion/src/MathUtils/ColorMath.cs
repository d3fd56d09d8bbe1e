/*
 * Converts colors between spectral reflectance curves, XYZ, CIELAB, LCh and 0–255 RGB, using
 * extension methods that chain through XYZ and Lab. LoadWeightingFunctions fills two pieces of
 * shared static state: a white point and three weighting tables. It must succeed before the
 * spectral ToXyz, ToLab(Xyz) and ToXyz(Lab) are used, because those read that state directly. The
 * RGB paths use fixed matrices and the sRGB transfer curve, not the loaded white point.
 */
using System;
using System.Globalization;
using System.IO;

using Selvera.Destiny.LchConversion.Serializables;

namespace Selvera.Destiny.LchConversion.MathUtils {
    public static class ColorMath {
        /// <summary>
        /// The threshold is the switch point between the cube-root and linear branches of the Lab
        /// scaling, and the tolerance is the margin passed with it to each FloatMath comparison.
        /// </summary>
        static float CIELAB_76_MAGIC_NUMBER = 0.008856f;
        static float CIELAB_76_MN_TOLERANCE = 0.0000001f;
        /// <summary>
        /// Each array is one matrix row, so a single DotProduct yields one output component; the
        /// _rgbToXyz rows feed ToXyz(Rgb) and the _xyzToRgb rows feed ToRgb.
        /// </summary>
        static double[] _rgbToXyzXVector = { 0.4124564, 0.3575761, 0.1804375 },
                        _rgbToXyzYVector = { 0.2126729, 0.7151522, 0.0721750 },
                        _rgbToXyzZVector = { 0.0193339, 0.1191920, 0.9503041 },
                        _xyzToRgbXVector = { 3.2404542, -1.5371385, -0.4985314 },
                        _xyzToRgbYVector = { -0.9692660, 1.8760108, 0.0415560 },
                        _xyzToRgbZVector = { 0.0556434, -0.2040259, 1.0572252 };

        /// <summary>
        /// It starts zeroed, so the Lab conversions that divide by it have no usable white until
        /// LoadWeightingFunctions sets it.
        /// </summary>
        static Xyz _illObsWhitePoint = default(Xyz);
        /// <summary>
        /// The array is indexed first by table (X, Y, Z weights) and then by wavelength step; row i
        /// of the input file fills entry i of all three tables.
        /// </summary>
        static float[][] _weightingFunctions;

        /// <summary>
        /// Reads comma-separated invariant-culture floats: the white-point line, then exactly 43
        /// weight rows. It returns false on any parse failure and on any exception, such as a
        /// missing line (ReadLine returns null) or a row with fewer than three fields. Values
        /// parsed before a failure stay in the static fields, and the reader is left open.
        /// </summary>
        public static bool LoadWeightingFunctions(StreamReader sr) {
            var result = false;
            try {
                var ni = NumberStyles.Float;
                var ic = CultureInfo.InvariantCulture;
                bool isSuccess = false;
                // First line in file has 3 numbers: the white point X, Y and Z.
                var line = sr.ReadLine().Split(',');
                _illObsWhitePoint = default(Xyz);
                isSuccess = Single.TryParse(line[0], ni, ic, out _illObsWhitePoint.X);
                isSuccess &= Single.TryParse(line[1], ni, ic, out _illObsWhitePoint.Y);
                isSuccess &= Single.TryParse(line[2], ni, ic, out _illObsWhitePoint.Z);

                if(!isSuccess) {
                    result = false;
                    return result;
                }

                // There are 43 rows because 360 to 780 nm inclusive in 10 nm steps gives (780 −
                // 360) / 10 + 1 = 43.
                var n = 43;
                _weightingFunctions = new float[3][];
                _weightingFunctions[0] = new float[n];
                _weightingFunctions[1] = new float[n];
                _weightingFunctions[2] = new float[n];
                for(int i = 0; i < n; ++i) {
                    line = sr.ReadLine().Split(',');
                    isSuccess = Single.TryParse(line[0], ni, ic, out _weightingFunctions[0][i]);
                    isSuccess &= Single.TryParse(line[1], ni, ic, out _weightingFunctions[1][i]);
                    isSuccess &= Single.TryParse(line[2], ni, ic, out _weightingFunctions[2][i]);

                    if(!isSuccess) {
                        result = false;
                        return result;
                    }
                }

                result = true;
            }
            catch(Exception) {
            }

            return result;
        }

        #region Public Methods
        /// <summary>
        /// Integrates the curve against the weighting tables over 360–780 nm in the tables' 10 nm
        /// steps; the curve, whose Interval must be positive, is read at each step, linearly between
        /// its points. Outside its own range, both the curve and each table reuse their end values.
        /// </summary>
        public static Xyz ToXyz(this ColorReflectanceData source) {
            // k accumulates the Y weights so the sums can be normalized by it; a flat curve of 1.0
            // everywhere gives a result Y of 1.
            float x = 0.0f, y = 0.0f, z = 0.0f, k = 0.0f;
            var interval = (int)source.Interval;
            float[] xbar = _weightingFunctions[0],
                ybar = _weightingFunctions[1],
                zbar = _weightingFunctions[2];

            // ci is the curve index at or below each step's wavelength inside the curve's range.
            int ci, bari = 0, barj = 0, bark = 0;
            // wls and wle are the first and last wavelengths the curve covers. For example,
            // FirstWavelength 400 with Interval 20 and 16 Points gives wle = 400 + 15 × 20 = 700.
            int wls = (int)source.FirstWavelength,
                wle = (int)(wls + (source.Points - 1) * interval),
                cis = 0,
                cie = (int)source.Points - 1;
            // The tables are placed at 360 nm in 10 nm steps, so with the 43 entries the loader
            // reads, bare is 780 and every loop step takes the next entry in order.
            int bars = 360,
                bare = bars + (xbar.Length - 1) * 10,
                bars_ci = 0,
                bare_ci = xbar.Length - 1;
            float xw, yw, zw, rd;
            for(int i = 360; i <= 780; i += 10) {
                if(i < bars) {
                    xw = xbar[bars_ci];
                    yw = ybar[bars_ci];
                    zw = zbar[bars_ci];
                }
                else if(i > bare) {
                    xw = xbar[bare_ci];
                    yw = ybar[bare_ci];
                    zw = zbar[bare_ci];
                }
                else {
                    // The three counters advance together, one table entry per 10 nm step.
                    xw = xbar[bari++];
                    yw = ybar[barj++];
                    zw = zbar[bark++];
                }

                // Below the curve's range its first point is reused, and above it its last point.
                if(i < wls) {
                    rd = source.Curve[cis];
                }
                else if(i > wle) {
                    rd = source.Curve[cie];
                }
                else {
                    // This interpolates linearly between the two points around i. With wls 400 and
                    // interval 20, i = 410 gives ci = 0 and a fraction of 10/20, so rd lies
                    // halfway between Curve[0] and Curve[1]; Math.Min keeps ci + 1 inside the
                    // array when i lands exactly on wle.
                    ci = (i - wls) / interval;
                    rd = source.Curve[ci] + (source.Curve[Math.Min(ci + 1, cie)] - source.Curve[ci]) * ((i - wls) % interval) / interval;
                }

                k += yw;
                x += xw * rd;
                y += yw * rd;
                z += zw * rd;
            }
            // Scaling by 100/k and then dividing by 100 leaves each component equal to its
            // weighted sum over the sum of the Y weights. The result is on a 0–1 scale rather than
            // ToXyz(Rgb)'s 0–100.
            k = 100f / k;
            x *= k; y *= k; z *= k;

            x /= 100f; y /= 100f; z /= 100f;
            return new Xyz { X = x, Y = y, Z = z };
        }

        public static Lab ToLab(this Lch source) {
            Lab result;
            result.L = source.L;
            // h is taken in radians, as ToLch produces it.
            result.a = source.C * (float)Math.Cos(source.h);
            result.b = source.C * (float)Math.Sin(source.h);
            return result;
        }

        public static Lab ToLab(this Xyz source) {
            Lab result;
            Xyz white = _illObsWhitePoint;
            // Each component is divided by the loaded white point before scaling, and a and b come
            // from differences of those scaled values.
            float fx = ScaleToCielab1976(source.X / white.X);
            float fy = ScaleToCielab1976(source.Y / white.Y);
            float fz = ScaleToCielab1976(source.Z / white.Z);
            result.L = GetCieLightness(source.Y, white.Y);
            result.a = (float)(500.0 * (fx - fy));
            result.b = (float)(200.0 * (fy - fz));
            return result;
        }

        /// <summary>
        /// Input is on ToXyz(Rgb)'s scale, white Y ≈ 100. Result components are on a 0–255 scale
        /// and are not clamped before the cast.
        /// </summary>
        public static Rgb ToRgb(this Xyz source) {
            double[] xyzSource = { source.X / 100.0, source.Y / 100.0, source.Z / 100.0 };
            double rr = MatrixMath.DotProduct(xyzSource, _xyzToRgbXVector),
                gg = MatrixMath.DotProduct(xyzSource, _xyzToRgbYVector),
                bb = MatrixMath.DotProduct(xyzSource, _xyzToRgbZVector);

            return new Rgb {
                R = (ushort)Math.Round(CompandRgbComponent(rr)),
                G = (ushort)Math.Round(CompandRgbComponent(gg)),
                B = (ushort)Math.Round(CompandRgbComponent(bb)),
            };
        }

        public static Lch ToLch(this Lab source) {
            Lch result;
            result.L = source.L;
            // Chroma is the length of the (a, b) vector; a = 3 and b = 4 give C = 5 and h =
            // atan2(4, 3) ≈ 0.927 rad.
            result.C = (float)Math.Pow(Math.Pow(source.a, 2.0) + Math.Pow(source.b, 2.0), 0.5);
            result.h = WrapHue((float)Math.Atan2(source.b, source.a));
            return result;
        }

        public static Xyz ToXyz(this Lab source) {
            Xyz result;
            Xyz white = _illObsWhitePoint;
            float fy;
            // The threshold is 0.008856 × 903.3 ≈ 8.0, so L above about 8 takes the cube branch
            // and smaller L the linear one. fy here is the relative luminance, which is rescaled
            // afterwards for the a and b offsets.
            if(FloatMath.IsGreater(source.L, (float)(CIELAB_76_MAGIC_NUMBER * 903.3), CIELAB_76_MN_TOLERANCE)) {
                fy = (float)(Math.Pow((source.L + 16.0) / 116.0, 3.0));
            }
            else {
                fy = source.L / 903.3f;
            }
            float fptn = ScaleToCielab1976(fy);
            float fx = (float)(source.a / 500.0 + fptn);
            float fz = (float)(fptn - source.b / 200.0);
            // Y scales by the white directly, while X and Z undo the Lab scaling through
            // ScaleFromCielab1976.
            result.Y = fy * white.Y;
            result.X = ScaleFromCielab1976(fx, white.X);
            result.Z = ScaleFromCielab1976(fz, white.Z);
            return result;
        }

        public static Xyz ToXyz(this Rgb source) {
            // Components are linearized from 0–255 to 0–1 before the matrix, and the result is
            // then multiplied by 100. White (255, 255, 255) gives Y = 100 × (0.2126729 + 0.7151522
            // + 0.0721750) ≈ 100.
            var tg = new double[3];
            tg[0] = LinearizeRgbComponent(source.R);
            tg[1] = LinearizeRgbComponent(source.G);
            tg[2] = LinearizeRgbComponent(source.B);
            double xx = MatrixMath.DotProduct(tg, _rgbToXyzXVector),
                yy = MatrixMath.DotProduct(tg, _rgbToXyzYVector),
                zz = MatrixMath.DotProduct(tg, _rgbToXyzZVector);
            xx *= 100.0;
            yy *= 100.0;
            zz *= 100.0;
            return new Xyz { X = (float)xx, Y = (float)yy, Z = (float)zz };
        }

        /// <summary>
        /// Shifts by whole turns until the angle lies in about (−π, π], with the 0.000499 margin
        /// deciding values right at the bounds; for example, 4 rad becomes 4 − 2π ≈ −2.283. Values
        /// already in range pass through unchanged.
        /// </summary>
        public static float WrapHue(float rawHue) {
            float result = rawHue;
            while(FloatMath.IsLessOrEqual(result, -(float)Math.PI, 0.000499f)) {
                result += 2 * (float)Math.PI;
            }
            while(FloatMath.IsGreater(result, (float)Math.PI, 0.000499f)) {
                result -= 2 * (float)Math.PI;
            }
            return result;
        }

        /// <summary>
        /// For example, 180 gives π and 90 gives π/2.
        /// </summary>
        public static float DegreesToRadians(float degrees) {
            return (float)(2 * Math.PI * degrees / 360.0);
        }

        public static float RadiansToDegrees(float radians) {
            return (float)(360.0 * radians / (2 * Math.PI));
        }
        #endregion Public Methods

        #region Private Methods
        private static float ScaleToCielab1976(float unscaled) {
            // Above the threshold this takes the cube root, and below it a straight line, so small
            // ratios and zero stay finite; a ratio of 1 gives 1.
            if(FloatMath.IsGreater(unscaled, CIELAB_76_MAGIC_NUMBER, CIELAB_76_MN_TOLERANCE)) {
                return (float)Math.Pow(unscaled, 1.0 / 3.0);
            }
            else {
                return (float)(7.787 * unscaled + 0.13793103448275862);
            }
        }

        private static float ScaleFromCielab1976(float scaled, float illuminantStimulus) {
            // This is the inverse of ScaleToCielab1976: it cubes the value and, if that falls at
            // or below the threshold, inverts the linear branch instead.
            var cubed = (float)Math.Pow(scaled, 3.0);
            if(FloatMath.IsGreater(cubed, CIELAB_76_MAGIC_NUMBER, CIELAB_76_MN_TOLERANCE)) {
                return illuminantStimulus * cubed;
            }
            else {
                return (float)(illuminantStimulus * ((scaled - 0.13793103448275862) / 7.787));
            }
        }

        private static float GetCieLightness(float y, float yn) {
            float yr = y / yn;
            // yr = 1, the white's own Y, gives 116 − 16 = 100; below the threshold the lightness
            // is linear in yr.
            if(FloatMath.IsGreater(yr, CIELAB_76_MAGIC_NUMBER, CIELAB_76_MN_TOLERANCE)) {
                return (float)(116.0 * (Math.Pow(yr, 1.0 / 3.0)) - 16.0);
            }
            else {
                return (float)(903.3 * yr);
            }
        }

        /// <summary>
        /// Decodes sRGB from 0–255 to linear 0–1: 0 gives 0 and 255 gives 1, and values up to
        /// 0.04045 after division use the linear segment.
        /// </summary>
        public static double LinearizeRgbComponent(double sRgbComponent255) {
            var result = sRgbComponent255 / 255.0;
            if(result <= 0.04045) {
                result /= 12.92;
            }
            else {
                result = Math.Pow((result + 0.055) / 1.055, 2.4);
            }
            return result;
        }
        /// <summary>
        /// This is the inverse of LinearizeRgbComponent and returns a 0–255 value; 1.0 gives (1.055
        /// − 0.055) × 255 = 255. Inputs outside 0–1 produce values outside 0–255.
        /// </summary>
        public static double CompandRgbComponent(double linearRgbComponent) {
            double result;
            if(linearRgbComponent <= 0.0031308) {
                result = 12.92 * linearRgbComponent;
            }
            else {
                result = 1.055 * Math.Pow(linearRgbComponent, 1.0 / 2.4) - 0.055;
            }
            return result * 255.0;
        }
        #endregion Private Methods
    }
}
