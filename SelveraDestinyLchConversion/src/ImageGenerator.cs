/*
 * Turns a folder of sample directories into one LCH image file per wanted region. Generate walks
 * each subdirectory except "state", points both roots at it and runs Generate_. Generate_ skips a
 * directory that has no sample file; otherwise it runs Generate__ while a resolver loads
 * referenced assemblies from the program's own folder. Generate__ reads the sample header and
 * weighting functions, the region CSV, one PNG mask per region and the X/Y/Z matrices, then builds
 * one LchObject per region plus a full-bitmap one, rebases each on its CSV curve and writes the
 * files. The path and success fields carry the current file and result between these three
 * methods.
 */
using Selvera.Destiny.LchConversion.MathUtils;
using Selvera.Destiny.LchConversion.Serializables;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Selvera.Destiny.LchConversion
{
	public class ImageGenerator
	{
		private String _sourceRootPath;
		private String _targetRootPath;
		private String _csvName;
		private String _sampleXYZName;
		/// <summary>
		/// Parallel to _objects: entry i in each is the same region, with the full-bitmap entry
		/// last in both; ApplyCurves and the image loop depend on this.
		/// </summary>
		private RegionInfo[] _regions;
		private LchObject[] _objects;
		private ImageReader _imgReader;

		/// <summary>
		/// One row of the region CSV.
		/// </summary>
		private struct RegionInfo
		{
			public String Name;
			public bool IsWantedAsSample;
			public float[] Curve;
		}

		public ImageGenerator (string rootPath, string csvName, string sampleXYZName)
		{
			_sourceRootPath = rootPath;
			_targetRootPath = rootPath;
			_csvName = csvName;
			_sampleXYZName = sampleXYZName;
		}

		public ImageGenerator(string sourceRootPath, string targetRootPath, string csvName, string sampleXYZName)
		{
			_sourceRootPath = sourceRootPath;
			_targetRootPath = targetRootPath;
			_csvName = csvName;
			_sampleXYZName = sampleXYZName;
		}

		/// <summary>
		/// Takes the simple name before the first comma, so "Foo, Culture=neutral" becomes Foo.dll,
		/// and loads it from the executing assembly's folder. Names containing ".resources" get
		/// null, so resource lookups are not redirected.
		/// </summary>
		private static Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
		{
			var executingAssembly = Assembly.GetExecutingAssembly();

			string strTempAssmbPath = "";

			string executingAssemblyPath = Path.GetDirectoryName (executingAssembly.Location);

			string AssemblyName = args.Name;


			if (args.Name.Contains (",")) {
				AssemblyName = AssemblyName.Substring (0, AssemblyName.IndexOf (",")).Trim ();
			}

			if (AssemblyName.ToLower ().Contains (".resources")) {
				return null;
			}

			AssemblyName += ".dll";

			strTempAssmbPath = Path.Combine (executingAssemblyPath, AssemblyName);

			return Assembly.LoadFile (strTempAssmbPath);
		}
		/// <summary>
		/// Shared by Generate, Generate_ and Generate__: path is the current sample file, and
		/// success is the current directory's result.
		/// </summary>
		private string path;
		private bool success;
		public bool Generate()
		{
			try {
				var directories = new List<String>(Directory.GetDirectories(_sourceRootPath));
				var statesDir = Path.Combine(_sourceRootPath, "state");
				if (directories.Contains (statesDir)) {
					directories.Remove (statesDir);
				}

				// Each subdirectory becomes both source and target. The loop stops at the first
				// failed directory, and files already written stay in place.
				foreach (String sourceRootPath in directories) {
					_sourceRootPath = sourceRootPath;
					_targetRootPath = sourceRootPath;
					success = false;
					Generate_ ();
					if (!success) {
						break;
					}
				}
			}
			catch (System.Exception ex) {
				LogWriter.WriteToTextLogFile (ex, "ImageGenerator.Generate() " + "file=" + path);



			}

			return success;
		}

		bool Generate_()
		{
			success = false;

				path = Path.Combine (_sourceRootPath, _sampleXYZName);


				// A missing sample file is logged but counted as success, so Generate moves on to
				// the next directory instead of stopping.
				if (!File.Exists (path)) {
					LogWriter.WriteToTextLogFile (new FileNotFoundException (), "ImageGenerator.Generate_() " + "file=" + path);
					success = true;
					return true; // File not found.
				}


			// SPECIAL REFERENCED LIBRARY LOADING CODE
			// ************************************************
			ResolveEventHandler _handler = new ResolveEventHandler (MyResolveEventHandler);
			AppDomain.CurrentDomain.AssemblyResolve += _handler;
			Generate__ (null);
			AppDomain.CurrentDomain.AssemblyResolve -= _handler;

			return success;
		}

		int illuminantId;

		/// <summary>
		/// One pass over the sample file: illuminant id, "width,height", weighting functions,
		/// "maskWidth,maskHeight", then what GenerateObjects reads. Exceptions are logged and fail
		/// the directory.
		/// </summary>
		void Generate__(object status)
		{
			string path = this.path;

			try
			{
				using (FileStream inputStream = new FileStream(path, FileMode.Open, FileAccess.Read))
				{
					using (StreamReader sr = new StreamReader(inputStream))
					{
						NumberStyles styles = NumberStyles.Integer;
						var cultureInfo = CultureInfo.InvariantCulture;

						bool result;
						
						result = Int32.TryParse (sr.ReadLine (), styles, cultureInfo, out illuminantId);


						var line = sr.ReadLine ();
								string [] sizes = line.Split (new char [] {','} );

						int imageWidth = 0;
						int imageHeight = 0;

						// The illuminant, width and height must all parse; otherwise this returns
						// with success still false from Generate_.
						result &= Int32.TryParse (sizes [0], styles, cultureInfo, out imageWidth);
						result &= Int32.TryParse (sizes [1], styles, cultureInfo, out imageHeight);
					
						if (!result) {
							return;
						}


						// This shares the reader, so the weighting functions must lie between the
						// size line and the mask size line.
						success = ColorMath.LoadWeightingFunctions (sr);

						line = sr.ReadLine ();
						string[] lineSplits = line.Split (new char[] {','});
						int maskWidth = 0;
						int maskHeight = 0;

						result = Int32.TryParse (lineSplits [0], styles, cultureInfo, out maskWidth);
						result &= Int32.TryParse (lineSplits [1], styles, cultureInfo, out maskHeight);

						if (!result) {
							return;
						}

						// Order matters here. The CSV fills _regions, masks load in that order to
						// get ids 1..n, objects come back in the same order, and ApplyCurves pairs
						// _regions[i] with _objects[i].
						success &= ReadSampleCsv ();

						success &= ReadImageRegions (maskWidth, maskHeight);

						// The sample file names the illuminant only; the observer is the CIE 1931
						// 2 degree one.
						success &= GenerateObjects (sr, illuminantId, 2, path);

						success &= ApplyCurves(illuminantId, 2);

					}
						
				}

				if (!success) {
					return;
				}

				// Generate the images
				if (!Directory.Exists (_targetRootPath)) {
					Directory.CreateDirectory (_targetRootPath);
				}

				List<LchImage> images = new List<LchImage> ();
				// This is the Y offset for region objects, set once from the first image's height
				// after the full bitmap is installed. A height of 821 would put each region at its
				// own offset plus 871.
				ushort currentY = 0;
				{
					int j = 0;
					// Each image holds the full bitmap plus one region object drawn below it.
					LchObject fullBitMap = _objects.Where (obj => obj.Header.ObjectName.Value == "FullBitMap").FirstOrDefault ();

					for (int i = 0; i < _regions.Length; i++) {
						if (_regions [i].IsWantedAsSample) {

							String name = Regex.Replace(_regions [i].Name, "[/]", "-");
							images.Add (LchImage.Create (name));

							images [j].InstallObject (fullBitMap);

							if (currentY == 0) {
								currentY = (ushort)(images [0].Header.ImageHeight + 50);
							}

							LchObject obj = _objects [i].Copy ();
							obj.Header.YOffset += currentY;
							images [j].InstallObject (obj);

							// E.g. region "Sky" with illuminant 3 gives "Sky-3.lch", and "Sky/Top"
							// gives "Sky-Top-3.lch"; an existing file is overwritten.
							using (FileStream outputStream = new FileStream (Path.Combine (_targetRootPath, name + "-" + illuminantId + ".lch"), FileMode.Create)) {
								images [j++].WriteToStream (outputStream);
							}

						}
					}
				}
			}


			catch (System.Exception ex)
			{
				// Any failure marks the directory as failed, which stops Generate's loop.
				LogWriter.WriteToTextLogFile(ex, "ImageGenerator.Generate_()");
				success = false;



			}
		}

		/// <summary>
		/// Parses the region CSV into _regions; each row is a quoted name, a wanted flag and 31
		/// curve values. For example, "Sky",1,0.1,... gives lineSplit ["Sky","1","0.1",...]. Rows
		/// whose flag is not 1 are skipped, and a flag or curve value that fails to parse fails the
		/// whole read. The "BitsLeftOut" row skips the flag check, but its curve must still parse
		/// and it is never kept. A zero-curve "FullBitMap" entry is appended last to line up with
		/// the object ImageReader adds last.
		/// </summary>
		private bool ReadSampleCsv()
		{
			String [] numbers;
			String [] names = new String[1];

			NumberStyles styles = NumberStyles.Integer;
			NumberStyles styles2 = NumberStyles.Float;
			var cultureInfo = CultureInfo.InvariantCulture;


			List<RegionInfo> regionsList = new List<RegionInfo>();
			String path = Path.Combine (_sourceRootPath, _csvName);

			if (!File.Exists (path)) {
				return false; // File not found.
			}

			using (FileStream inputStream = new FileStream(path, FileMode.Open, FileAccess.Read))
			{
				using (StreamReader sr = new StreamReader(inputStream))
				{
					while (!sr.EndOfStream)
					{
						var line = sr.ReadLine();
						int index = 0;
						bool result;

						names[0] = ParseEscapedCell (line, ref index);
						line = line.Substring (index);
						numbers = line.Split (new char[] {','});
						IEnumerable<String> en = names.Concat (numbers);
						String[] lineSplit = en.ToArray ();

						int wanted = -1;

						if (lineSplit [0] != "BitsLeftOut") {
							result = Int32.TryParse (lineSplit [1], styles, cultureInfo, out wanted);
							if (!result) {
								return false;
							} 

							if (wanted != 1) {
								continue;
							}
						
						}

						RegionInfo regionInfo = default(RegionInfo);
						regionInfo.Name = lineSplit [0];
						regionInfo.IsWantedAsSample = wanted == 1;
						// There are 31 values to match ApplyCurves, which builds the data with
						// start 400 and step 10. A row with fewer than 33 cells throws, and the
						// exception is caught in Generate__.
						regionInfo.Curve = new float[31];
				
						float result2 = 0;

						for (int j = 2; j < 33; j++) {
							result = float.TryParse (lineSplit [j], styles2, cultureInfo, out result2);
							if (!result) {
								return false;
							}
							regionInfo.Curve [j - 2] = result2;
						}

						if (regionInfo.Name != "BitsLeftOut") {
							regionsList.Add (regionInfo);	
						}
					
					}

				}
			}

			RegionInfo fullBitMap = default(RegionInfo);
			fullBitMap.Name = "FullBitMap";
			fullBitMap.Curve = new float[31];
			for (int i = 0; i < 31; i++) {
				fullBitMap.Curve [i] = 0;
			}
			regionsList.Add (fullBitMap);

			_regions = regionsList.ToArray ();

			return true;
		}

		/// <summary>
		/// Reads a quoted cell where i must point at the opening quote, and leaves i just past the
		/// comma after the closing quote. A doubled quote yields one quote: for "A""B",1 the result
		/// is A"B and i points at the 1.
		/// </summary>
		private String ParseEscapedCell(String line, ref int i)
		{
			i++; //Start past opening escape character.
			StringBuilder builder = new StringBuilder ();
			for (; i < line.Length; i++) {
				char ch = line [i];
				if (ch == '\"') {
					i++;
					if (i >= line.Length) { //EOL
						break;
					}

					if (line [i] == ',') {
						i++;
						break;
					}
				}
					
				builder.Append (line [i]);
			}

			return builder.ToString ();
		}

		/// <summary>
		/// Creates a fresh ImageReader for each directory, so region ids restart at 1. It then
		/// loads name.png from the source directory for every region except FullBitMap; a missing
		/// mask throws ArgumentException from ReadMaskFile.
		/// </summary>
		private bool ReadImageRegions(int width, int height)
		{
			_imgReader = new ImageReader (width, height);

			for (int i = 0; i < _regions.Length; i++) {
				var name = _regions [i].Name;
				if (name != "FullBitMap") {
					
					_imgReader.ReadMaskFile (Path.Combine (_sourceRootPath, name + ".png"), name);
				}
			}

			return true;
		}

		private bool GenerateObjects (StreamReader sr, int illuminant, int observer, string path)
		{
			_objects = _imgReader.GenerateObjects (sr, illuminant, observer, path);

			return true;
		}

		/// <summary>
		/// This covers FullBitMap too, whose curve is all zeros.
		/// </summary>
		private bool ApplyCurves(int illuminant, int observer)
		{
			for (int i = 0; i < _regions.Length; i++) {
				ColorReflectanceData data = ColorReflectanceData.Create(400, 10, SpectralDataKind.Measured, _regions [i].Curve);
				_objects [i].SetBaseColor (data, illuminant, observer);
			}

			return true;
		}
	}
}
