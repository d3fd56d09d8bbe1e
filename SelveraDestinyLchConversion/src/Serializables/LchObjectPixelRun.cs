using System.IO;

namespace Selvera.Destiny.LchConversion.Serializables {
    /// <summary>
    /// RunLength pixels along a row, starting at an offset from the object's position.
    /// </summary>
    public class LchObjectPixelRun {
        public ushort PixelOffsetX { get; internal set; }
        public ushort PixelOffsetY { get; internal set; }
        public ushort RunLength { get; internal set; }

        public void Serialize(BinaryWriter bw) {
            bw.Write(PixelOffsetX.ToBigEndian());
            bw.Write(PixelOffsetY.ToBigEndian());
            bw.Write(RunLength.ToBigEndian());
        }
    }
}
