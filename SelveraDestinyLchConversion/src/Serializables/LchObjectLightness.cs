using System.IO;

namespace Selvera.Destiny.LchConversion.Serializables {
    /// <summary>
    /// One color of an object: a lightness offset from the object's base lightness, its sRGB
    /// value, and the pixel runs that have it.
    /// </summary>
    public class LchObjectLightness {
        public float OffsetFromBaseLightness { get; internal set; }
        public ushort R { get; internal set; }
        public ushort G { get; internal set; }
        public ushort B { get; internal set; }
        public LchObjectPixelRun[] PixelRuns { get; internal set; }
        public uint RunCount { get { return PixelRuns == null ? 0 : (uint)PixelRuns.Length; } }

        /// <summary>
        /// Order: offset, R, G, B, big-endian run count, runs.
        /// </summary>
        public void Serialize(BinaryWriter bw) {
            bw.Write(OffsetFromBaseLightness.ToBigEndian());
            bw.Write(R.ToBigEndian());
            bw.Write(G.ToBigEndian());
            bw.Write(B.ToBigEndian());
            bw.Write(RunCount.ToBigEndian());
            for(int i = 0; i < RunCount; i++) {
                PixelRuns[i].Serialize(bw);
            }
        }
    }
}
