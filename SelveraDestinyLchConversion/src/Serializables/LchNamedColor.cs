using System.IO;

namespace Selvera.Destiny.LchConversion.Serializables {
    /// <summary>
    /// A color with a name, written as the name then the color.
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
        /// A null name stays null in the LchString, which writes it as length 0.
        /// </summary>
        public static LchNamedColor ToNamedColor(this LchColor color, string name)
            => new LchNamedColor { Name = new LchString(name), Color = color };
    }
}
