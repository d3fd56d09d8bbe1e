/*
 * Holds a sampled reflectance curve with its wavelength grid and writes it as a fixed binary
 * record. Create fills the grid from the curve, and CreateColor wraps that record in an LchColor
 * tagged as reflectance data with empty attributes. Serialize emits eight big-endian uint fields,
 * then the curve, then the "[]" details string.
 */
using System.IO;
using Selvera.Destiny.LchConversion.MathUtils;

namespace Selvera.Destiny.LchConversion.Serializables {
    /// <summary>
    /// ColorReflectanceData
    /// </summary>
    public class ColorReflectanceData : LchColorData {
        /// <summary>
        /// Points is taken from curve.Length, so the grid always matches the array; the int
        /// arguments are cast to uint without checks.
        /// </summary>
        public static ColorReflectanceData Create(int firstWavelength, int interval, SpectralDataKind kind, float[] curve)
            => new ColorReflectanceData {
                FirstWavelength = (uint)firstWavelength,
                Interval = (uint)interval,
                Points = (uint)curve.Length,
                Kind = kind,
                Curve = curve
            };

        public static LchColor CreateColor(int firstWavelength, int interval, SpectralDataKind kind, float[] curve) {
            var header = new LchColorHeader { ColorKind = ColorDescriptor.ReflectanceData };

            return new LchColor {
                Header = header,
                Data = Create(firstWavelength, interval, kind, curve),
                Attributes = new EmptyAttributeData()
            };
        }

        /// <summary>
        /// ColorReflectanceData()
        /// ReflectanceData_Version_6_Size = 32
        /// </summary>
        public uint Placeholder1 { get { return 0; } }
        /// <summary>
        /// Together with Interval and Points, this sets the wavelength of each curve sample;
        /// ColorMath's spectral ToXyz reads these fields.
        /// </summary>
        public uint FirstWavelength { get; internal set; }
        public uint Interval { get; internal set; }
        public uint Points { get; internal set; }
        public SpectralDataKind Kind { get; internal set; }
        public uint SourceType { get { return 0; } }
        public uint Placeholder2 { get { return 0; } }
        public uint BandpassCorrected { get { return 16777216; } }

        public float[] Curve { get; internal set; }
        public LchString DetailsOrDesigner { get { return new LchString("[]"); } }

        /// <summary>
        /// Only the settable fields are copied, since the fixed-value properties return constants
        /// anyway. Clone gives the copy its own curve array.
        /// </summary>
        public override LchColorData Copy() {
            var result = new ColorReflectanceData();
            result.FirstWavelength = FirstWavelength;
            result.Interval = Interval;
            result.Points = Points;
            result.Kind = Kind;
            result.Curve = (float[])Curve.Clone();
            return result;
        }

        /// <summary>
        /// The order of these writes is the record layout, so reordering them changes the file
        /// format.
        /// </summary>
        public override void Serialize(BinaryWriter bw) {
            bw.Write(Placeholder1.ToBigEndian());
            bw.Write(FirstWavelength.ToBigEndian());
            bw.Write(Interval.ToBigEndian());
            bw.Write(Points.ToBigEndian());
            bw.Write(((uint)Kind).ToBigEndian());
            bw.Write(SourceType.ToBigEndian());
            bw.Write(Placeholder2.ToBigEndian());
            bw.Write(BandpassCorrected.ToBigEndian());
            bw.Write(Curve.ToBigEndian());
            DetailsOrDesigner.Serialize(bw);
        }
    }
}
