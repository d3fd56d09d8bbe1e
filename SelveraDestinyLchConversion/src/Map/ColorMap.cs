using System;
using System.Collections.Generic;
using Selvera.Destiny.LchConversion.MathUtils;

namespace Selvera.Destiny.LchConversion.Map {
    /// <summary>
    /// One run of same-colored pixels along a row, starting at StartX, StartY.
    /// </summary>
    public class ColorPixel {
        public Lch LCh { get; set; }
        public Rgb RGB { get; set; }
        public ushort StartX { get; set; }
        public ushort StartY { get; set; }
        public ushort RunLength { get; set; }
    }

    /// <summary>
    /// The pixels of one region with their colors and the bounds they span. Pixels has room for
    /// the capacity given; slots past PixelCount stay null. An empty map keeps each minimum above
    /// its maximum.
    /// </summary>
    public class ColorMap {
        public ColorMap(int capacity, int width, int height) {
            Pixels = new ColorPixel[capacity];
        }

        public ColorPixel[] Pixels { get; set; }
        public uint PixelCount { get; set; }

        public ushort MinX { get; private set; } = ushort.MaxValue;
        public ushort MinY { get; private set; } = ushort.MaxValue;
        public ushort MaxX { get; private set; }
        public ushort MaxY { get; private set; }
        public float MinL { get; private set; } = float.MaxValue;
        public float MaxL { get; private set; } = float.MinValue;
        public float MinC { get; private set; } = float.MaxValue;
        public float MaxC { get; private set; } = float.MinValue;

        public void AddPixel(Xyz xyz, ushort x, ushort y, ushort runLength) {
            var pixel = new ColorPixel {
                LCh = xyz.ToLab().ToLch(),
                RGB = xyz.ToRgb(),
                StartX = x,
                StartY = y,
                RunLength = runLength
            };
            Pixels[PixelCount++] = pixel;

            MinX = Math.Min(MinX, x);
            MinY = Math.Min(MinY, y);
            MaxX = (ushort)Math.Max(MaxX, x + runLength - 1);
            MaxY = Math.Max(MaxY, y);
            MinL = Math.Min(MinL, pixel.LCh.L);
            MaxL = Math.Max(MaxL, pixel.LCh.L);
            MinC = Math.Min(MinC, pixel.LCh.C);
            MaxC = Math.Max(MaxC, pixel.LCh.C);
        }

        /// <summary>
        /// Orders the first PixelCount pixels by hue, chroma and lightness, then by row and column,
        /// so that one color's pixels are together and its runs along a row follow each other.
        /// </summary>
        public void Sort() {
            Array.Sort(Pixels, 0, (int)PixelCount, Comparer<ColorPixel>.Create((a, b) => {
                int result = a.LCh.h.CompareTo(b.LCh.h);
                if(result == 0) result = a.LCh.C.CompareTo(b.LCh.C);
                if(result == 0) result = a.LCh.L.CompareTo(b.LCh.L);
                if(result == 0) result = a.StartY.CompareTo(b.StartY);
                if(result == 0) result = a.StartX.CompareTo(b.StartX);
                return result;
            }));
        }
    }
}
