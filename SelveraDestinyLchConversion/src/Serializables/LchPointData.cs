using System.IO;
using Selvera.Destiny.LchConversion.MathUtils;

namespace Selvera.Destiny.LchConversion.Serializables {
    /// <summary>
    /// One LCh value, with the hue in radians, and the illuminant and observer it was taken under.
    /// </summary>
    public class LchPointData : LchColorData {
        public static LchPointData Create(Lch lch, int illuminant, int observer)
            => new LchPointData { LCh = lch, Illuminant = illuminant, Observer = observer };

        /// <summary>
        /// Wraps the point in a color whose header marks it as point data, with empty attributes.
        /// </summary>
        public static LchColor CreateColor(Lch lch, int illuminant, int observer) {
            return new LchColor {
                Header = new LchColorHeader { ColorKind = ColorDescriptor.PointData },
                Data = Create(lch, illuminant, observer),
                Attributes = new EmptyAttributeData()
            };
        }

        public Lch LCh { get; internal set; }
        public int Illuminant { get; internal set; }
        public int Observer { get; internal set; }

        public override LchColorData Copy() {
            return Create(LCh, Illuminant, Observer);
        }

        public override void Serialize(BinaryWriter bw) {
            bw.Write(LCh.L.ToBigEndian());
            bw.Write(LCh.C.ToBigEndian());
            bw.Write(LCh.h.ToBigEndian());
            bw.Write(Illuminant.ToBigEndian());
            bw.Write(Observer.ToBigEndian());
        }
    }
}
