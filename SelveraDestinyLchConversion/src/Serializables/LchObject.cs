/*
 * Builds and writes the hue, chroma, lightness and pixel-run tree of one image object. Create
 * drops null pixels, sorts the map, builds a header, groups the pixels in InstallColors and then
 * derives the header's hue range from the resulting hues. SetBaseColor later rebases every stored
 * value from the header's base color to one taken from a reflectance curve. Serialize writes the
 * header, the hue count and the hues.
 */
using Selvera.Destiny.LchConversion.Map;
using Selvera.Destiny.LchConversion.MathUtils;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace Selvera.Destiny.LchConversion.Serializables
{
	public class LchObject
	{
		/// <summary>
		/// Create Object From Color Map.
		/// 
		/// This creates an LchObject from a list of pixels (which is sorted), and when done constructs a 2D array of colors.  If source data was
		/// from an image, then the colors will be in rows and columns matching the image.  The pixels under the same color will be put into "Pixel Runs".
		/// A pixel run is the number of pixels next to each other in the same row and has the same color.
		/// </summary>
		/// <param name="map">Map.</param>
		/// <param name="name">Internal object name.</param>
		/// <param name="illuminant">1931 - Illuminant</param>
		/// <param name="observer">2 or 10 degree observer</param>
		public static LchObject Create (ColorMap map, string name, int illuminant, int observer)
		{
			LchObject obj = new LchObject ();
				

			bool hasNullPixels = map.Pixels.Any (px => px == null);

			if (hasNullPixels == true) {
				map.Pixels = map.Pixels.Where (px => px != null).ToArray ();
			}

			map.PixelCount = (uint)map.Pixels.Length;

			// InstallColors merges only neighbours in array order, so it relies on this sort
			// putting equal colors next to each other.
			map.Sort ();

			// The header must exist first, because InstallColors reads its offsets and writes its
			// counts.
			obj.Header = CreateHeader( map, name, illuminant, observer );

			obj.InstallColors (map);


			obj.Header.FoundHueBoundaries = obj.ResetHueBoundaries ();


			return obj;
		}
		static LchObjectHeader CreateHeader(ColorMap map, string name, int illuminant, int observer)
		{
			LchObjectHeader header = new LchObjectHeader ();

			header.ObjectName = new LchString (name);

			header.XOffset = map.MinX;
			header.YOffset = map.MinY;

			if (map.MinX > map.MaxX) {
				header.Width = 0;
			}
			else {
				header.Width = (ushort)(map.MaxX - map.MinX + 1);
			}

			if (map.MinY > map.MaxY) {
				header.Height = 0;
			}
			else {
				header.Height = (ushort)(map.MaxY - map.MinY + 1);
			}

			// The bounds-based values above are replaced, so every header starts at offset 0,0
			// with size 821 by 821. As a result, pixel-run offsets equal the pixel coordinates.
			header.XOffset = 0;
			header.YOffset = 0;
			header.Width = 821;
			header.Height = 821;

			float[] data = new float[35];
			for (int i = 0; i < data.Length; i++ ) {
				data [i] = 50;
			}
		
			// Sets a flat curve of 35 samples of 50, starting at 360 with step 10, and a base Lch
			// of 0,0,0. SetBaseColor later measures its offsets against this base.
			LchColor reflectance = ColorReflectanceData.CreateColor (360, 10, SpectralDataKind.Measured, data);
			LchNamedColor color = reflectance.ToNamedColor (null);
			header.Curve = color;

			var lch = new Lch ();
			lch.L = 0;
			lch.C = 0;
			lch.h = 0;

			header.Lch = LchPointData.CreateColor (lch, illuminant, observer);
						
			header.ColorCount = 0;
			header.PixelCount = 0;
			header.MinLightness = map.MinL;
			header.MaxLightness = map.MaxL;
			header.MinChroma = map.MinC;
			header.MaxChroma = map.MaxC;
			header.MinHue = 0;
			header.MaxHue = 0;
			header.FoundHueBoundaries = false;
			// In the default unchecked context, the cast keeps only the low 32 bits of the tick
			// count.
			header.TimeOfLastCalibration = (uint)DateTime.Now.Ticks;
			header.MachineOfLastCalibration = 0;
			header.CompoundLightnessCount = 0;
			header.CompoundChromaCount = 0;
			header.CompoundHueCount = 0;
			header.CompoundRunCount = 0;


			return header;
		}

		public LchObjectHeader Header {
			get;
			internal set;
		}

		public uint HueCount
		{
			get { 
				// Hues is null when the map had no pixels, because InstallColors returns before
				// assigning it.
				if (Hues == null) {
					return 0;
				}
				return (uint)Hues.Length;
			}
		}
		/// <summary>
		/// List of hues.
		/// </summary>
		/// <value>The hues.</value>
		public LchObjectHue[] Hues {
			get;
			internal set;
		}



		/// <summary>
		/// Because Hues is shared, SetBaseColor on either the copy or the original changes both.
		/// ImageGenerator applies curves before it copies.
		/// </summary>
		public LchObject Copy()
		{
			return new LchObject 
			{
				Header = this.Header.Copy (),
				Hues = this.Hues // shared, not copied.
			};
		}

		/// <summary>
		/// Each offset is the old base minus the new base, and it is added to every stored value
		/// and to the header ranges. With the creation base L of 0 and a curve giving L 60, a
		/// lightness stored as 70 becomes 10.
		/// </summary>
		public void SetBaseColor(ColorReflectanceData curve, int illuminant, int observer)
		{
			var current = (LchPointData)Header.Lch.Data;
			var Lch = ColorMath.ToLch (ColorMath.ToLab (ColorMath.ToXyz (curve)));

			var offsetLightness = current.LCh.L - Lch.L;
			var offsetChroma = current.LCh.C - Lch.C;
			var offsetHue = current.LCh.h - Lch.h;


			for (int i = 0; i < HueCount; i++) {
				var hue = Hues [i];
				hue.OffsetFromBaseHue += offsetHue;

				for (int j = 0; j < hue.ChromaCount; j++) {
					var chroma = hue.Chromas [j];
					chroma.OffsetFromBaseChroma += offsetChroma;

					for (int k = 0; k < chroma.LightnessCount; k++) {
						chroma.Lightnesses [k].OffsetFromBaseLightness += offsetLightness;
					}
				}		
			}


			Header.Curve.Color.Data = curve;
			Header.Lch.Data = LchPointData.Create (Lch, illuminant, observer);

				Header.MinHue += offsetHue;
				Header.MaxHue += offsetHue;
				Header.MinChroma += offsetChroma;
				Header.MaxChroma += offsetChroma;
				Header.MinLightness += offsetLightness;
				Header.MaxLightness += offsetLightness;

		}

		/// <summary>
		/// An object without hues writes its header and a hue count of 0, so that it matches the
		/// image's object count. Order: header, big-endian hue count, hues.
		/// </summary>
		public void Serialize(BinaryWriter bw)
		{
				Header.Serialize (bw);

				bw.Write (HueCount.ToBigEndian ());
			if (Hues == null) {
				return;
			}

				foreach (LchObjectHue hue in Hues) {
					hue.Serialize (bw);
				}

		
		}

		/// <summary>
		/// Works in two passes over the sorted pixels. The first pass compares each pixel with the
		/// previous one at tolerance 0.000499 on h, then C, then L, and records one (pixels, runs)
		/// pair per lightness. The second pass builds the tree, taking each level's value from the
		/// first pixel of its group and skipping pixels that were merged away.
		/// </summary>
		void InstallColors(ColorMap map)
		{
			if (map.Pixels.Length < 1)
				return;
			
			// Start by subdividing colors into runs that match hues, chromas, and
			// lightnesses.
			var pixelRunData = new List<List<List<Tuple<int, int>>>>();

			var huePixelRunData = new List<List<Tuple<int, int>>>();
			var chromaPixelRunData = new List<Tuple<int, int>>();

			int runLength = map.Pixels [0].RunLength;
			int lightnessCountLast = 1;

			var lightnessLast = map.Pixels [0];
			var currentLightness = lightnessLast;
			var pixelPrevious = lightnessLast;

			for (int i = 1; i < map.PixelCount; i++) {
				var precedingPixel = lightnessLast;
				lightnessLast = map.Pixels [i];

				if (FloatMath.IsEqual (lightnessLast.LCh.h, precedingPixel.LCh.h, 0.000499f)) {
					if (FloatMath.IsEqual (lightnessLast.LCh.C, precedingPixel.LCh.C, 0.000499f)) {
						if (FloatMath.IsEqual (lightnessLast.LCh.L, precedingPixel.LCh.L, 0.000499f)) {
							runLength += lightnessLast.RunLength;

							// For example, same-color pixels at x 5, 6 and 9 of one row, each of
							// length 1: x 6 joins the run at 5 (length 2), while x 9 is not
							// adjacent and starts a second run, giving the pair (3, 2). The ushort
							// check stops a merged length from overflowing.
							if( lightnessLast.StartY == currentLightness.StartY 
							    &&
							    lightnessLast.StartX == currentLightness.StartX + currentLightness.RunLength
							    &&
							    currentLightness.RunLength + lightnessLast.RunLength < ushort.MaxValue
							  )
							{
								currentLightness.RunLength += lightnessLast.RunLength;
								lightnessLast.RunLength = 0;
							}
							else
							{
								lightnessCountLast++;
								currentLightness = lightnessLast;
							}
						} else {
							chromaPixelRunData.Add (Tuple.Create (runLength, lightnessCountLast));
							runLength = lightnessLast.RunLength;
							lightnessCountLast = 1;
							currentLightness = lightnessLast;
						}
					} else {
						chromaPixelRunData.Add (Tuple.Create (runLength, lightnessCountLast));
						runLength = lightnessLast.RunLength;
						lightnessCountLast = 1;
						huePixelRunData.Add (chromaPixelRunData);
						chromaPixelRunData = new List<Tuple<int, int>>();
						currentLightness = lightnessLast;
					}
				} else {
					chromaPixelRunData.Add (Tuple.Create (runLength, lightnessCountLast));
					runLength = lightnessLast.RunLength;
					lightnessCountLast = 1;
					huePixelRunData.Add (chromaPixelRunData);
					chromaPixelRunData = new List<Tuple<int, int>>();
					pixelRunData.Add (huePixelRunData);
					huePixelRunData = new List<List<Tuple<int, int>>>();
					currentLightness = lightnessLast;
				}
			}

			// Closes the groups still open after the last pixel.
			chromaPixelRunData.Add (Tuple.Create (runLength, lightnessCountLast));
			huePixelRunData.Add (chromaPixelRunData);
			pixelRunData.Add (huePixelRunData);

			// Create pixel runs from the container data
			int HueCount = pixelRunData.Count;
			int chromaTotal = 0;
			int lightnessTotal = 0;
			int PixelCount = 0;
			int runCount = 0;
			int pixelIndex = 0;

			pixelPrevious = map.Pixels [pixelIndex];

			Hues = new LchObjectHue[HueCount];
			for (int i = 0; i < HueCount; i++) {
				var chromaCount = pixelRunData [i].Count;
				var hue = new LchObjectHue ();
				hue.OffsetFromBaseHue = pixelPrevious.LCh.h;
				hue.Chromas = new LchObjectChroma[chromaCount];
				for (int j = 0; j < chromaCount; j++) {
					var lightnessCount = pixelRunData [i] [j].Count;
					var chroma = new LchObjectChroma ();
					chromaTotal++;
					chroma.OffsetFromBaseChroma = pixelPrevious.LCh.C;
					chroma.Lightnesses = new LchObjectLightness[lightnessCount];
					for (int k = 0; k < lightnessCount; k++) {
						var pair = pixelRunData [i] [j] [k];

						var Lightness = new LchObjectLightness ()
					{
							OffsetFromBaseLightness = pixelPrevious.LCh.L,

							R = pixelPrevious.RGB.R,
							G = pixelPrevious.RGB.G,
							B = pixelPrevious.RGB.B,

							PixelRuns = new LchObjectPixelRun[pair.Item2],
					};

						for (int l = 0; l < pair.Item2; l++) {
							var pixelRun = new LchObjectPixelRun ();
						{
							// Offsets are taken relative to the header origin, which CreateHeader
							// sets to 0,0.
							pixelRun.PixelOffsetX = (ushort)(pixelPrevious.StartX - this.Header.XOffset);
							pixelRun.PixelOffsetY = (ushort)(pixelPrevious.StartY - this.Header.YOffset);
							pixelRun.RunLength = pixelPrevious.RunLength;

							bool pixelEscape = false;

							// Advances at least once, then keeps going past pixels whose RunLength
							// was zeroed by merging, so the next run starts at a surviving pixel.
							// At the end of the array, pixelPrevious stays on the last pixel.
							while(pixelPrevious.RunLength == 0 || pixelEscape == false) {
									if (++pixelIndex >= map.PixelCount)
									break;
								
									pixelPrevious = map.Pixels [pixelIndex];
									pixelEscape = true;
							}
					}
							Lightness.PixelRuns [l] = pixelRun;
							PixelCount += pixelRun.RunLength;
							runCount++;
						}

						chroma.Lightnesses [k] = Lightness;
						lightnessTotal++;
					} // lightnessCount number of lightness values
					hue.Chromas [j] = chroma;
				} // chromaCount number of chroma values
				Hues [i] = hue;
			} // hueCount number of hue values

			Header.CompoundHueCount = (uint)HueCount;
			Header.CompoundChromaCount = (uint)chromaTotal;
			Header.CompoundLightnessCount = (uint)lightnessTotal;
			// Each lightness entry is one distinct color, so ColorCount equals the lightness
			// total.
			Header.ColorCount = Header.CompoundLightnessCount;
			Header.PixelCount = (uint)PixelCount;
			Header.CompoundRunCount = (uint)runCount;
		}

		/// <summary>
		/// Treats Hues as ascending and finds the widest gap between neighbours, including the wrap
		/// gap 2π + first - last. The hue range is everything outside that gap, so MinHue is the
		/// gap's upper end and MaxHue its lower end. For example, hues 0.1, 0.2 and 6.0 give gaps
		/// 0.1, 5.8 and about 0.38, so MinHue is 6.0 and MaxHue is 0.2. A single hue gives a wrap
		/// gap of 2π, and both bounds equal that hue.
		/// </summary>
		bool ResetHueBoundaries()
		{
			float current = 0;
			float next = 0;
			float diff = 0;
			float minHue = 0;
			float maxHue = 0;
			float maxDiff = 0;

			// With no hues, the header keeps the MinHue and MaxHue of 0 set by CreateHeader.
			if( HueCount < 1) {
				return true;
			}

			for (uint i = 0; i < HueCount - 1; i++) {
				current = Hues [i].OffsetFromBaseHue;
				next = Hues [i + 1].OffsetFromBaseHue;

				diff = next - current;

				if (diff > maxDiff) {
					minHue = current;
					maxHue = next;
					maxDiff = diff;
				}
			}

			current = Hues [HueCount - 1].OffsetFromBaseHue;
			next = Hues [0].OffsetFromBaseHue;

			diff = 2 * (float)Math.PI + next - current;

			if (diff > maxDiff) {
				minHue = current;
				maxHue = next;
			}

			Header.MinHue = maxHue;
			Header.MaxHue = minHue;

			return true;
		}
	}
}
