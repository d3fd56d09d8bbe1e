using System.IO;

namespace Selvera.Destiny.LchConversion.Serializables {
    /// <summary>
    /// One chroma within a hue, as an offset from the object's base chroma, and its lightnesses.
    /// </summary>
    public class LchObjectChroma {
        public float OffsetFromBaseChroma { get; internal set; }
        public LchObjectLightness[] Lightnesses { get; internal set; }
        public uint LightnessCount { get { return Lightnesses == null ? 0 : (uint)Lightnesses.Length; } }

        /// <summary>
        /// Order: offset, big-endian lightness count, lightnesses.
        /// </summary>
        public void Serialize(BinaryWriter bw) {
            bw.Write(OffsetFromBaseChroma.ToBigEndian());
            bw.Write(LightnessCount.ToBigEndian());
            for(int i = 0; i < LightnessCount; i++) {
                Lightnesses[i].Serialize(bw);
            }
        }
    }
}
