/*
 * Tests for the LCH conversion code run against a copied sample folder tree and in-memory data.
 * They cover .lch generation per folder and region, colour conversions between reflectance, XYZ,
 * Lab, LCh and RGB, loading of weighting functions, building objects from a colour map, copying
 * and writing images, locked bitmap access and log writing. ColorMath keeps the weighting
 * functions as static state, so tests that need them call LoadSampleWeightingFunctions first.
 * LogWriter.LogFile is also static and is restored after being changed. Test parallelization is
 * turned off for the assembly, so these tests never touch that shared state at the same time.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Selvera.Destiny.LchConversion;
using Selvera.Destiny.LchConversion.Map;
using Selvera.Destiny.LchConversion.MathUtils;
using Selvera.Destiny.LchConversion.Serializables;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Destiny.Tests
{
    public class LchConversionTests
    {
        /// <summary>
        /// A copy of Data/Sample: subfolders a and b with regions Sky and Grass wanted and Ignored
        /// not, and a state folder whose sample file would fail if it were read.
        /// </summary>
        internal static string CopySample()
        {
            // The sample tree is read from the test output folder and is never changed.
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Sample");
            // Each call gets its own temporary root, so generated .lch files from one test never
            // show up in another.
            string root = Path.Combine(Path.GetTempPath(), "lch-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Cutting the source prefix keeps the relative path, so a file at
                // Sample/a/regions.csv lands at root/a/regions.csv.
                string target = root + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return root;
        }

        /// <summary>
        /// Skips the file's first two lines and requires the rest of the reader to load as a
        /// weighting table, which leaves ColorMath ready for later conversions.
        /// </summary>
        static void LoadSampleWeightingFunctions()
        {
            string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Sample", "a", "sampleXYZ.txt");
            using (var reader = new StreamReader(sample))
            {
                reader.ReadLine();
                reader.ReadLine();
                Assert.True(ColorMath.LoadWeightingFunctions(reader));
            }
        }

        /// <summary>
        /// The bytes are reversed before BitConverter reads them, so the file's big-endian values
        /// come out right on a little-endian host: 00-00-00-04 reads as 4.
        /// </summary>
        static uint ReadUInt(BinaryReader reader) => BitConverter.ToUInt32(reader.ReadBytes(4).Reverse().ToArray(), 0);
        static ushort ReadUShort(BinaryReader reader) => BitConverter.ToUInt16(reader.ReadBytes(2).Reverse().ToArray(), 0);

        [Fact]
        public void Generate_WritesOneLchFilePerWantedRegionInEachFolderButState()
        {
            string root = CopySample();
            // In b, Grass is named "Grass/Low", with its mask in a Grass folder.
            string csv = Path.Combine(root, "b", "regions.csv");
            // Only the quoted name in the CSV changes, so the region keeps its numbers but becomes
            // nested.
            File.WriteAllText(csv, File.ReadAllText(csv).Replace("\"Grass\"", "\"Grass/Low\""));
            Directory.CreateDirectory(Path.Combine(root, "b", "Grass"));
            // The mask has to move to match the slash in the new name, under a Grass folder.
            File.Move(Path.Combine(root, "b", "Grass.png"), Path.Combine(root, "b", "Grass", "Low.png"));

            Assert.True(new ImageGenerator(root, "regions.csv", "sampleXYZ.txt").Generate());

            // Each file is named after its region plus "-3". The slash in "Grass/Low" becomes a
            // hyphen in b's file name.
            Assert.Equal(new[] { "Grass-3.lch", "Sky-3.lch" }, Directory.GetFiles(Path.Combine(root, "a"), "*.lch").Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(new[] { "Grass-Low-3.lch", "Sky-3.lch" }, Directory.GetFiles(Path.Combine(root, "b"), "*.lch").Select(Path.GetFileName).OrderBy(n => n));
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "state"), "*.lch"));

            // Both objects' base colors are under illuminant 3 and the 2 degree observer.
            string hex = BitConverter.ToString(File.ReadAllBytes(Path.Combine(root, "a", "Sky-3.lch")));
            // Splitting on the byte pattern gives three pieces, which means the big-endian pair 3,
            // 2 appears exactly twice in the file.
            Assert.Equal(3, hex.Split(new[] { "00-00-00-03-00-00-00-02" }, StringSplitOptions.None).Length);

            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(root, "a", "Sky-3.lch"))))
            {
                // Header fields are read in order. The name length of 4 covers "Sky" plus its
                // terminating zero byte.
                Assert.Equal(0x35DFBu, ReadUInt(reader));
                Assert.Equal(7f, BitConverter.ToSingle(reader.ReadBytes(4).Reverse().ToArray(), 0));
                Assert.Equal(4u, ReadUInt(reader));
                Assert.Equal("Sky\0", Encoding.ASCII.GetString(reader.ReadBytes(4)));
                Assert.Equal(1, ReadUShort(reader));    // kind
                Assert.Equal(2, ReadUShort(reader));    // the region and FullBitMap
                Assert.Equal(3, ReadUShort(reader));    // next object id
                Assert.Equal(821, ReadUShort(reader));
                // The value after 821 must be 821 + 50 + 821 = 1692.
                Assert.Equal(821 + 50 + 821, ReadUShort(reader));
            }

            // Other masks, and other XYZ (b's top row is not one color), give other objects.
            long Length(string folder, string file) => new FileInfo(Path.Combine(root, folder, file)).Length;
            // Different masks or different XYZ data must change the size of the output, so equal
            // lengths would mean the inputs were ignored.
            Assert.NotEqual(Length("a", "Sky-3.lch"), Length("a", "Grass-3.lch"));
            Assert.NotEqual(Length("a", "Sky-3.lch"), Length("b", "Sky-3.lch"));
        }

        [Fact]
        public void Generate_MissingSampleFileIsLoggedAndSucceeds_UnparsableCsvNumberFails()
        {
            // This root holds only an empty folder with no sample file. Generate still returns
            // true, and the log names the path it could not find.
            string root = Path.Combine(Path.GetTempPath(), "lch-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "empty"));
            Assert.True(new ImageGenerator(root, "regions.csv", "sampleXYZ.txt").Generate());
            Assert.Contains(Path.Combine(root, "empty", "sampleXYZ.txt"), File.ReadAllText(LogWriter.LogFile));

            root = CopySample();
            string csv = Path.Combine(root, "a", "regions.csv");
            // Turning the 50 after "Sky",1 into "fifty" makes that CSV number unparsable. Generate
            // then returns false, and no .lch is written in a.
            File.WriteAllText(csv, File.ReadAllText(csv).Replace("\"Sky\",1,50,", "\"Sky\",1,fifty,"));
            Assert.False(new ImageGenerator(root, "regions.csv", "sampleXYZ.txt").Generate());
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "a"), "*.lch"));
        }

        [Fact]
        public void ColorMath_ConvertsBetweenReflectanceXyzLabLchAndRgb()
        {
            LoadSampleWeightingFunctions();

            // Thirty-one samples from 400 nm at 10 nm steps reach 700 nm. A flat 50 reflectance
            // must give Y = 50.
            var flat = ColorReflectanceData.Create(400, 10, SpectralDataKind.Measured, Enumerable.Repeat(50f, 31).ToArray());
            Assert.Equal(50f, flat.ToXyz().Y, 3);
            // A ramp gives the same XYZ at a 5, 10 or 20 nm interval.
            Xyz Ramp(int interval) => ColorReflectanceData.Create(400, interval, SpectralDataKind.Measured, Enumerable.Range(0, 300 / interval + 1).Select(i => 20f + i * interval / 10f).ToArray()).ToXyz();
            Xyz ten = Ramp(10);
            foreach (int interval in new[] { 5, 20 })
            {
                Xyz other = Ramp(interval);
                Assert.Equal(ten.X, other.X, 3);
                Assert.Equal(ten.Y, other.Y, 3);
                Assert.Equal(ten.Z, other.Z, 3);
            }

            // This white point must map to L = 100 and C = 0, and must come back as X and Z to two
            // decimals.
            var white = new Xyz { X = 95.047f, Y = 100f, Z = 108.883f };
            Lch lch = white.ToLab().ToLch();
            Assert.Equal(100f, lch.L, 3);
            Assert.Equal(0f, lch.C, 3);
            Xyz back = lch.ToLab().ToXyz();
            Assert.Equal(95.047f, back.X, 2);
            Assert.Equal(108.883f, back.Z, 2);

            var rgb = new Rgb { R = 200, G = 120, B = 30 };
            Xyz xyz = rgb.ToXyz();
            Rgb again = xyz.ToRgb();
            // RGB to XYZ and back must give the same integer channels. Full white must give Y =
            // 100.
            Assert.Equal(new[] { 200, 120, 30 }, new int[] { again.R, again.G, again.B });
            Assert.Equal(100f, new Rgb { R = 255, G = 255, B = 255 }.ToXyz().Y, 3);

            // A hue above π loses 2π: 4 becomes about −2.2832. Below −π it gains 2π: −4 becomes
            // about 2.2832. The value 3.1418 is just above π and is kept, and NaN passes through.
            Assert.Equal(4f - 6.2831855f, ColorMath.WrapHue(4f), 5);
            Assert.Equal(-4f + 6.2831855f, ColorMath.WrapHue(-4f), 5);
            Assert.Equal(3.1418f, ColorMath.WrapHue(3.1418f));    // within the tolerance of π
            Assert.True(float.IsNaN(ColorMath.WrapHue(float.NaN)));
            Assert.Equal((float)Math.PI, ColorMath.DegreesToRadians(180f), 5);
            Assert.Equal(90f, ColorMath.RadiansToDegrees((float)Math.PI / 2), 4);
        }

        [Fact]
        public void LoadWeightingFunctions_FailsOnAShortTable()
        {
            // A two-line table is too short, so loading returns false. The sample is loaded again
            // afterwards so the static tables stay valid for other tests.
            using (var reader = new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes("95,100,108\n1,1,1\n"))))
                Assert.False(ColorMath.LoadWeightingFunctions(reader));
            LoadSampleWeightingFunctions();
        }

        /// <summary>
        /// Three pixels of one color along a row become one run; the fourth color is its own.
        /// </summary>
        static LchObject CreateObject()
        {
            LoadSampleWeightingFunctions();
            var map = new ColorMap(6, 4, 2);
            var grey = new Xyz { X = 20, Y = 21, Z = 22 };
            // Pixels are added out of order: grey at x 2, 0 and then 1 on row 1. The run must
            // still start at x 0 with length 3.
            map.AddPixel(grey, 2, 1, 1);
            map.AddPixel(new Xyz { X = 40, Y = 30, Z = 10 }, 0, 0, 1);
            map.AddPixel(grey, 0, 1, 1);
            map.AddPixel(grey, 1, 1, 1);
            return LchObject.Create(map, "row", 4, 2);
        }

        [Fact]
        public void LchObjectCreate_MergesARowOfOneColorAndSetsHueBoundaries()
        {
            LchObject obj = CreateObject();

            // There are two distinct colours with four pixels. The grey row collapses into one
            // run, which makes two runs in all.
            Assert.Equal(2u, obj.HueCount);
            Assert.Equal(4u, obj.Header.PixelCount);
            Assert.Equal(2u, obj.Header.ColorCount);
            Assert.Equal(2u, obj.Header.CompoundRunCount);
            // Runs sit under hue, then chroma, then lightness, so the levels are flattened to
            // reach them.
            var runs = obj.Hues.SelectMany(h => h.Chromas).SelectMany(c => c.Lightnesses).SelectMany(l => l.PixelRuns).ToList();
            Assert.Contains(runs, r => r.PixelOffsetX == 0 && r.PixelOffsetY == 1 && r.RunLength == 3);
            Assert.Contains(runs, r => r.PixelOffsetX == 0 && r.PixelOffsetY == 0 && r.RunLength == 1);

            // Two hues: the larger gap is the wrap, so the occupied arc runs from the lower to the
            // higher hue.
            Assert.True(obj.Header.FoundHueBoundaries);
            // The first and second hue offsets must become the minimum and maximum of the header.
            Assert.Equal(obj.Hues[0].OffsetFromBaseHue, obj.Header.MinHue);
            Assert.Equal(obj.Hues[1].OffsetFromBaseHue, obj.Header.MaxHue);
        }

        [Fact]
        public void LchObjectCreate_EmptyMapHasNoHuesAndWritesItsHeaderWithAHueCountOf0()
        {
            LoadSampleWeightingFunctions();
            // An empty map produces no hues. Serialize still writes a header longer than four
            // bytes.
            var obj = LchObject.Create(new ColorMap(3, 3, 1), "none", 4, 2);
            Assert.Equal(0u, obj.HueCount);
            var stream = new MemoryStream();
            obj.Serialize(new BinaryWriter(stream));
            Assert.True(stream.Length > 4);
            // The stream must end with a hue count of 0, stored as four zero bytes.
            Assert.Equal(new byte[4], stream.ToArray().Skip((int)stream.Length - 4));
        }

        [Fact]
        public void LchImage_InstallsCopiesAndWritesObjects()
        {
            LchImage image = LchImage.Create("img");
            LchObject obj = CreateObject();
            // Installing both the object and a copy of it gives two objects. The image width comes
            // from the object, which is 821 here.
            image.InstallObject(obj);
            image.InstallObject(obj.Copy());
            Assert.Equal(2, image.Header.ObjectCount);
            Assert.Equal(821, image.Header.ImageWidth);

            LchImage copy = image.Copy();
            Assert.Equal(2, copy.Header.ObjectCount);
            // Copying the image gives its objects fresh ids 3 and 4, so the next id becomes 5.
            Assert.Equal(5, copy.Header.NextObjectId);    // fresh ids 3 and 4

            var written = new MemoryStream();
            image.WriteToStream(written);
            var copied = new MemoryStream();
            copy.WriteToStream(copied);
            // The original and the copy must serialize to the same number of bytes.
            Assert.Equal(written.ToArray().Length, copied.ToArray().Length);
        }

        [Fact]
        public void LockBitmap_ReadsAndWritesPixelsBackOnDispose()
        {
            using (var bitmap = new Bitmap(3, 2))
            {
                using (var locked = new LockBitmap(bitmap))
                {
                    // A pixel set through the lock must read back the same before disposal.
                    locked.SetPixel(2, 1, Color.FromArgb(255, 10, 20, 30));
                    Assert.Equal(Color.FromArgb(255, 10, 20, 30), locked.GetPixel(2, 1));
                }
                // The change reaches the Bitmap only after the lock is disposed.
                Assert.Equal(Color.FromArgb(255, 10, 20, 30), bitmap.GetPixel(2, 1));
            }
            using (var bitmap = new Bitmap(2, 2, System.Drawing.Imaging.PixelFormat.Format16bppRgb565))
                Assert.Throws<ArgumentException>(() => new LockBitmap(bitmap));
        }

        [Fact]
        public void LogWriter_AppendsMessageAndExceptionEntries()
        {
            // A unique id lets the assertions find this run's entries in a log shared with other
            // tests.
            string id = Guid.NewGuid().ToString("N");
            Assert.True(LogWriter.WriteToTextLogFile("message " + id));
            // An exception entry records the context, the outer message and, after an
            // InnerException marker, the inner message.
            Assert.True(LogWriter.WriteToTextLogFile(new InvalidOperationException("outer " + id, new Exception("inner " + id)), "context " + id));

            string log = File.ReadAllText(LogWriter.LogFile);
            Assert.Contains("Message:     message " + id, log);
            Assert.Contains("context " + id, log);
            Assert.Contains("Error:       outer " + id, log);
            Assert.Contains("*****InnerException*****", log);
            Assert.Contains("Error:       inner " + id, log);

            string custom = Path.Combine(Path.GetTempPath(), "log-" + id + ".log");
            // LogFile is static, so it is reset to LOG_FILE in finally. Without that, later tests
            // would read and write the custom path.
            LogWriter.LogFile = custom;
            try
            {
                Assert.True(LogWriter.WriteToTextLogFile("custom " + id));
            }
            finally
            {
                LogWriter.LogFile = LogWriter.LOG_FILE;
            }
            // Reading the file after the reset checks that the message went to the custom path
            // while it was set.
            Assert.Contains("Message:     custom " + id, File.ReadAllText(custom));
        }
    }
}
