using System.IO;

namespace Selvera.Destiny.LchConversion.Serializables {
    /// <summary>
    /// A colour with a name, written as the name then the colour.
    /// </summary>
    public class LchNamedColor {
        public LchString Name { get; internal set; }
        public LchColor Color { get; internal set; }

        public LchNamedColor Copy() {
            return new LchNamedColor { Name = Name.Copy(), Color = Color.Copy() };
        }

        public void Serialize(BinaryWriter bw) {
            Name.Serialize(bw);
            Color.Serialize(bw);
        }
    }

    public static class LchColorExtensions {
        /// <summary>
        /// A null name is kept as an empty string.
        /// </summary>
        public static LchNamedColor ToNamedColor(this LchColor color, string name)
            => new LchNamedColor { Name = new LchString(name), Color = color };
    }
}
