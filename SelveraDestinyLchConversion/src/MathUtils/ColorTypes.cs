namespace Selvera.Destiny.LchConversion.MathUtils {
    /// <summary>
    /// CIE XYZ tristimulus values, on the scale of the loaded white point.
    /// </summary>
    public struct Xyz {
        public float X;
        public float Y;
        public float Z;
    }

    /// <summary>
    /// CIE 1976 L*a*b*.
    /// </summary>
    public struct Lab {
        public float L;
        public float a;
        public float b;
    }

    /// <summary>
    /// Lightness, chroma and hue, with the hue in radians.
    /// </summary>
    public struct Lch {
        public float L;
        public float C;
        public float h;
    }

    /// <summary>
    /// sRGB on a 0–255 scale per channel.
    /// </summary>
    public struct Rgb {
        public ushort R;
        public ushort G;
        public ushort B;
    }
}
