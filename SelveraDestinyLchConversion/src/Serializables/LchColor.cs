using System.IO;

namespace Selvera.Destiny.LchConversion.Serializables {
    /// <summary>
    /// What kind of data an LchColor holds; written as a uint.
    /// </summary>
    public enum ColorDescriptor : uint {
        PointData = 1,
        ReflectanceData = 2
    }

    /// <summary>
    /// How a reflectance curve was obtained; written as a uint.
    /// </summary>
    public enum SpectralDataKind : uint {
        Measured = 0
    }

    public class LchColorHeader {
        public ColorDescriptor ColorKind { get; internal set; }

        public LchColorHeader Copy() {
            return new LchColorHeader { ColorKind = ColorKind };
        }

        public void Serialize(BinaryWriter bw) {
            bw.Write(((uint)ColorKind).ToBigEndian());
        }
    }

    /// <summary>
    /// A color without attributes, written as an attribute count of 0.
    /// </summary>
    public class EmptyAttributeData {
        public uint Count { get { return 0; } }

        public EmptyAttributeData Copy() {
            return new EmptyAttributeData();
        }

        public void Serialize(BinaryWriter bw) {
            bw.Write(Count.ToBigEndian());
        }
    }

    /// <summary>
    /// A color: header, data and attributes, written in that order.
    /// </summary>
    public class LchColor {
        public LchColorHeader Header { get; internal set; }
        public LchColorData Data { get; internal set; }
        public EmptyAttributeData Attributes { get; internal set; }

        public LchColor Copy() {
            return new LchColor {
                Header = Header.Copy(),
                Data = Data.Copy(),
                Attributes = Attributes.Copy()
            };
        }

        public void Serialize(BinaryWriter bw) {
            Header.Serialize(bw);
            Data.Serialize(bw);
            Attributes.Serialize(bw);
        }
    }
}
