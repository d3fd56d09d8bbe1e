/*
 * Describes one object in an LCH image and writes it as a binary record. Copy produces a separate
 * header for image copies, and Serialize emits the fields in a fixed big-endian order, nesting the
 * named-color curve, the LchColor and the name string. Several fields are constants returned by
 * getters rather than stored. When LchImage installs an object, it overwrites ObjectId and clears
 * NextObject. It also shifts XOffset and YOffset by the image start just before the image is
 * written.
 */
using System.IO;

namespace Selvera.Destiny.LchConversion.Serializables {
    /// <summary> Header of a single object in an LCH file. </summary>
    public class LchObjectHeader {

        /// <summary>
        /// Assigned from the image's NextObjectId on install, so IDs start at 1; 0 is the value
        /// written as InvalidObjectId.
        /// </summary>
        public ushort ObjectId { get; internal set; }
        public LchString ObjectName { get; internal set; }
        /// <summary>
        /// The image's width and height are derived from each installed object's offset plus its
        /// Width and Height.
        /// </summary>
        public ushort XOffset { get; internal set; }
        public ushort YOffset { get; internal set; }
        public ushort Width { get; internal set; }
        public ushort Height { get; internal set; }
        public LchNamedColor Curve { get; internal set; }

        public LchColor Lch { get; internal set; }
        /// <summary>
        /// The constant-valued properties are still written by Serialize, so they keep fixed slots
        /// in the record.
        /// </summary>
        public uint Generator { get { return 0; } }
        public bool Changed { get { return false; } }
        public uint DepthInImage { get { return 1000; } }
        public bool Visible { get { return true; } }
        public uint GamutMethod { get { return 0; } }
        public float PercentInGamut { get { return 100.0f; } }

        /// <summary>
        /// Either the next object in the image record, or if this is the last object,
        /// ObjectId should equal InvalidObjectId. If that's the case, this field is
        /// set to null.
        /// </summary>
        public LchObject NextObject { get; internal set; }
        /// <summary>
        /// This value is always written in the object-link slot, so the output holds no link to
        /// another object whatever NextObject refers to.
        /// </summary>
        public ushort InvalidObjectId { get { return 0; } }
        public uint ColorCount { get; internal set; }
        public uint PixelCount { get; internal set; }

        public float MinLightness { get; internal set; }
        public float MaxLightness { get; internal set; }
        public float MinChroma { get; internal set; }
        public float MaxChroma { get; internal set; }
        public bool FoundHueBoundaries { get; internal set; }
        public float MinHue { get; internal set; }
        public float MaxHue { get; internal set; }
        public ushort CurrentLchImageObjectVersion { get { return 6; } }
        public uint CompoundHueCount { get; internal set; }
        public uint CompoundChromaCount { get; internal set; }
        public uint CompoundLightnessCount { get; internal set; }
        public uint CompoundRunCount { get; internal set; }
        public uint TimeOfLastCalibration { get; internal set; }
        public int MachineOfLastCalibration { get; internal set; }

        /// <summary>
        /// Curve and Lch are deep-copied through their own Copy methods and must therefore be set,
        /// while ObjectName keeps the same LchString reference.
        /// </summary>
        public LchObjectHeader Copy() {
            var result = new LchObjectHeader();
            result.ObjectId = ObjectId;
            result.ObjectName = ObjectName;
            result.XOffset = XOffset;
            result.YOffset = YOffset;
            result.Width = Width;
            result.Height = Height;
            result.Curve = Curve.Copy();
            result.Lch = Lch.Copy();
            result.NextObject = null; // Don't copy this, it depends on an external copy operation.

            result.ColorCount = ColorCount;
            result.PixelCount = PixelCount;
            result.MinLightness = MinLightness;
            result.MaxLightness = MaxLightness;
            result.MinChroma = MinChroma;
            result.MaxChroma = MaxChroma;
            result.FoundHueBoundaries = FoundHueBoundaries;
            result.MinHue = MinHue;
            result.MaxHue = MaxHue;
            result.CompoundHueCount = CompoundHueCount;
            result.CompoundChromaCount = CompoundChromaCount;
            result.CompoundLightnessCount = CompoundLightnessCount;
            result.CompoundRunCount = CompoundRunCount;
            result.TimeOfLastCalibration = TimeOfLastCalibration;
            result.MachineOfLastCalibration = MachineOfLastCalibration;

            return result;
        }

        /// <summary>
        /// The write order here is the record layout; NextObject is never written, and the boolean
        /// fields go through ToByte.
        /// </summary>
        public void Serialize(BinaryWriter bw) {
            bw.Write(ObjectId.ToBigEndian());
            ObjectName.Serialize(bw);
            bw.Write(XOffset.ToBigEndian());
            bw.Write(YOffset.ToBigEndian());
            bw.Write(Width.ToBigEndian());
            bw.Write(Height.ToBigEndian());

            Curve.Serialize(bw);

            Lch.Serialize(bw);
            bw.Write(Generator.ToBigEndian());
            bw.Write(Changed.ToByte());
            bw.Write(DepthInImage.ToBigEndian());
            bw.Write(Visible.ToByte());
            bw.Write(GamutMethod.ToBigEndian());
            bw.Write(PercentInGamut.ToBigEndian());

            // Object links
            bw.Write(InvalidObjectId.ToBigEndian());

            bw.Write(ColorCount.ToBigEndian());
            bw.Write(PixelCount.ToBigEndian());
            bw.Write(MinLightness.ToBigEndian());
            bw.Write(MaxLightness.ToBigEndian());
            bw.Write(MinChroma.ToBigEndian());
            bw.Write(MaxChroma.ToBigEndian());

            bw.Write(FoundHueBoundaries.ToByte());

            bw.Write(MinHue.ToBigEndian());
            bw.Write(MaxHue.ToBigEndian());
            bw.Write(CurrentLchImageObjectVersion.ToBigEndian());
            bw.Write(CompoundHueCount.ToBigEndian());
            bw.Write(CompoundChromaCount.ToBigEndian());
            bw.Write(CompoundLightnessCount.ToBigEndian());
            bw.Write(CompoundRunCount.ToBigEndian());
            bw.Write(TimeOfLastCalibration.ToBigEndian());
            bw.Write(MachineOfLastCalibration.ToBigEndian());
        }
    }
}
