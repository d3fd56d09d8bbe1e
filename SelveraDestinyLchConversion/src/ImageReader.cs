/*
 * Builds per-region pixel groups from PNG masks and measured XYZ matrices. Each ReadMaskFile call
 * gives its region the next 1-based id and tags every mask pixel whose blue channel is 0 with that
 * id, so one pixel can carry several ids. GenerateObjects then loads the X, Y and Z matrices and
 * rounds each value to one decimal. It adds every pixel to each region that tagged it and to a
 * full-bitmap group, and turns each group into an LchObject.
 */
using Accord.IO;
using Selvera.Destiny.LchConversion.Map;
using Selvera.Destiny.LchConversion.MathUtils;
using Selvera.Destiny.LchConversion.Serializables;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;

namespace Selvera.Destiny.LchConversion
{
	public class ImageReader
	{
		private int _width;
		private int _height;
		/// <summary>
		/// Per pixel, holds the 1-based ids of the regions whose mask covers it.
		/// </summary>
		private List<int>[,] _regionMap;
		private Xyz[,] _pixelMap;

		private int _regionCount;
		readonly object _countLock = new object();
		List<String> _names = new List<string> ();

		public ImageReader(int width, int height)
		{
			_width = width;
			_height = height;
			_regionMap = new List<int>[width, height];
			for (int i = 0; i < width; i++) {
				for (int j = 0; j < height; j++) {
					_regionMap [i, j] = new List<int> ();
				}
			}
			_pixelMap = new Xyz[width, height];
		}


	public void ReadMaskFile(string maskPath, String regionName)
	{
			int count = 0;
			lock (_countLock)
			{
				 // Ids start at 1 and _names grows in the same order, so id n is named by _names[n
				 // - 1].
				 count = ++_regionCount;
				_names.Add (regionName);
			}

			if (!File.Exists (maskPath)) {
				throw new ArgumentException ();
			}
			using (FileStream fs = new FileStream(maskPath, FileMode.Open, FileAccess.Read))
			{
				using (Bitmap image = new Bitmap (fs)) {

				using (LockBitmap varLockBitmap = new LockBitmap (image)) {
						for (int x = 0; x < varLockBitmap.Width; x++) {
							for (int y = 0; y < varLockBitmap.Height; y++) {
								Color col = varLockBitmap.GetPixel (x, y);
								// Mask pixels beyond the width and height given to the constructor
								// throw on the index and are ignored here.
								try {
										if (col.B == 0) {
										_regionMap [x, y].Add (count);
									} 

								} 
								catch (Exception) {
								}

							}
						}
					}
				}
			}
		}

		//
		// Build one object per mask region, plus one for the full bitmap, from the
		// sample XYZ matrices.
		//
		public LchObject[] GenerateObjects(StreamReader sr, int illuminant, int observer, String path_)
		{
			float[,] sampleMeasuredX = null;
			float[,] sampleMeasuredY = null;
			float[,] sampleMeasuredZ = null;

			ColorMap[] colorMap = null;
			int genItemCount;
			lock (_countLock)
			{
				genItemCount = _regionCount;
			}

			colorMap = new ColorMap[genItemCount];
			var pixelsPerItemEstimate = _width * _height;
			for (int i = 0; i < colorMap.Length; i++) {
				colorMap [i] = new ColorMap (pixelsPerItemEstimate, _width, _height);
			}


			// Drops the last four characters of the sample path, so "sample.txt" becomes "sample"
			// and the matrices are read from sample_X.mat, sample_Y.mat and sample_Z.mat. The
			// matrices must cover the width and height given to the constructor.
			path_ = path_.Remove (path_.Length - 4);
				var path = path_ + @"_X.mat";
				using (MatReader reader = new MatReader (File.ReadAllBytes (path), false, false)) {
					sampleMeasuredX = reader.Read<float[,]> ("sampleXYZ_X");
				}

				path = path_ + @"_Y.mat";
				using (MatReader reader = new MatReader (File.ReadAllBytes (path), false, false)) {
					sampleMeasuredY = reader.Read<float[,]> ("sampleXYZ_Y");
				}

				path = path_ + @"_Z.mat";
				using (MatReader reader = new MatReader (File.ReadAllBytes (path), false, false)) {
					sampleMeasuredZ = reader.Read<float[,]> ("sampleXYZ_Z");
				}

				for (int i = 0; i < _width; i++) {
					for (int j = 0; j < _height; j++) {
						ref var px = ref _pixelMap [i, j];
						px = new Xyz ();
						// Rounding makes, for example, 12.34 and 12.33 both 12.3, so such pixels
						// can fall into the same color when grouped.
						px.X = (float)Math.Round (sampleMeasuredX [i, j], 1);
						px.Y = (float)Math.Round (sampleMeasuredY [i, j], 1);
						px.Z = (float)Math.Round (sampleMeasuredZ [i, j], 1);
					}
				}


			var bitMapColorMap = new ColorMap (pixelsPerItemEstimate, _width, _height);


			for (int i = 0; i < _width; i++)
			{
				for (int j = 0; j < _height; j++) {
					foreach (var item in _regionMap[i,j]) {
							int pos = item - 1;

						if (pos <= -1) {
							continue;
						}
					

						colorMap[pos].AddPixel(_pixelMap[i,j], (ushort)i, (ushort)j, (ushort)1);
					}

					bitMapColorMap.AddPixel(_pixelMap[i, j], (ushort)i, (ushort)j, (ushort)1);
				}
			}


			// The extra last slot holds the full-bitmap object, matching the FullBitMap entry
			// ImageGenerator appends to its regions.
			var objArray = new LchObject[genItemCount + 1];
			for (int i = 0; i < colorMap.Count(); i++) {
				objArray [i] = LchObject.Create (colorMap [i], _names[i], illuminant, observer);
			}
			objArray [genItemCount] = LchObject.Create (bitMapColorMap, "FullBitMap", illuminant, observer);

			return objArray;
		}
	}
}
