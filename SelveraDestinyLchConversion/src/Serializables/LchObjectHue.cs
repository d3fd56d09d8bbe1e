using System.IO;

namespace Selvera.Destiny.LchConversion.Serializables {
    /// <summary>
    /// One hue of an object, as an offset from the object's base hue, and its chromas.
    /// </summary>
    public class LchObjectHue {
        public float OffsetFromBaseHue { get; internal set; }
        public LchObjectChroma[] Chromas { get; internal set; }
        public uint ChromaCount { get { return Chromas == null ? 0 : (uint)Chromas.Length; } }

        /// <summary>
        /// Order: offset, big-endian chroma count, chromas.
        /// </summary>
        public void Serialize(BinaryWriter bw) {
            bw.Write(OffsetFromBaseHue.ToBigEndian());
            bw.Write(ChromaCount.ToBigEndian());
            for(int i = 0; i < ChromaCount; i++) {
                Chromas[i].Serialize(bw);
            }
        }
    }
}
