using System.IO;

namespace Selvera.Destiny.LchConversion.Serializables {
    /// <summary>
    /// The data part of a color: a reflectance curve or an LCh point.
    /// </summary>
    public abstract class LchColorData {
        public abstract LchColorData Copy();
        public abstract void Serialize(BinaryWriter bw);
    }
}
