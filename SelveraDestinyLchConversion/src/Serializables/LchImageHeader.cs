using System.IO;

namespace Selvera.Destiny.LchConversion.Serializables {
    /// <summary>
    /// File Header of an LCH test file (The LCH image header)
    /// </summary>
    public class LchImageHeader {

        /// <summary>
        /// BOSTONLCH_MAGIC_ID
        /// </summary>
        public uint BostonLchMagicId { get { return 0x35DFB; } }

        /// <summary>
        /// LchVersion = 7
        /// </summary>
        public float LchVersion { get { return 7; } }

        /// <summary>
        /// Image name
        /// </summary>
        public LchString ImageName { get; internal set; }

        /// <summary>
        /// LCH_COMPOUND_IMAGE_KIND
        /// </summary>
        public ushort ImageKind { get { return 1; } }

        /// <summary>
        /// Count of objects
        /// </summary>
        public ushort ObjectCount { get; internal set; }

        /// <summary>
        /// Next Object ID for auto assignment.  The value '0' is always invalid
        /// </summary>
        public ushort NextObjectId { get; internal set; }

        /// <summary>
        /// Image Width in DCS Main pixels
        /// </summary>
        public ushort ImageWidth { get; internal set; }

        /// <summary>
        /// Image Height in DCS Main pixels
        /// </summary>
        public ushort ImageHeight { get; internal set; }

        /// <summary>
        /// Starting X Position of objects in the composite image
        /// </summary>
        public uint StartX { get; internal set; }

        /// <summary>
        /// Starting Y position of objects in the composite image
        /// </summary>
        public uint StartY { get; internal set; }

        public LchImageHeader Copy() {
            LchImageHeader result = new LchImageHeader();
            // ImageName is shared with the original rather than copied.
            result.ImageName = ImageName;
            result.ObjectCount = ObjectCount;
            result.NextObjectId = NextObjectId;
            result.ImageWidth = ImageWidth;
            result.ImageHeight = ImageHeight;
            result.StartX = StartX;
            result.StartY = StartY;
            return result;
        }

        /// <summary>
        /// Field order and widths define the file layout: uint magic, float version, name, five
        /// ushorts (kind, count, next ID, width, height), then uint StartX and StartY. Reordering
        /// or retyping any property changes the format.
        /// </summary>
        public void Serialize(BinaryWriter bw) {
            bw.Write(BostonLchMagicId.ToBigEndian());

            // The version is written as a float, not as an integer.
            bw.Write(LchVersion.ToBigEndian());

            ImageName.Serialize(bw);

            bw.Write((ImageKind).ToBigEndian());

            bw.Write(ObjectCount.ToBigEndian());

            bw.Write(NextObjectId.ToBigEndian());

            bw.Write(ImageWidth.ToBigEndian());

            bw.Write(ImageHeight.ToBigEndian());

            // When written through LchImage.WriteToStream, object offsets have already been
            // reduced by these values.
            bw.Write(StartX.ToBigEndian());

            bw.Write(StartY.ToBigEndian());
        }
    }
}
