using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using DestinyCommunicator;
using DestinyService;
using DestinyService.Contracts;
using Selvera.Destiny.Device.Logging;
using Selvera.Destiny.ServiceModel;
using Xunit;

namespace Destiny.Tests
{
    /// <summary>
    /// Each test hosts the service stand-in on a free loopback port and points ApplicationData
    /// (XDG_CONFIG_HOME under Mono) at an empty folder, then calls the driver as the host does.
    /// </summary>
    public class DeviceTests : IDisposable
    {
        const string Serial = "SN4711";
        /// <summary>
        /// There are 31 values, from 10 through 85 in steps of 2.5. For example, index 30 gives 10
        /// + 75 = 85.
        /// </summary>
        readonly float[] _spectrum = Enumerable.Range(0, 31).Select(i => 10f + 2.5f * i).ToArray();
        readonly ServiceHost _host;
        readonly string _uri;
        /// <summary>
        /// A new folder name per instance means each test starts with no saved address or device
        /// list.
        /// </summary>
        readonly string _profile = Path.Combine(Path.GetTempPath(), "destiny-" + Guid.NewGuid().ToString("N"));

        public DeviceTests()
        {
            // The variable is process-wide. It is set before any driver call, so the driver's
            // ApplicationData resolves into this test's folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _profile);
            // Binding to port 0 makes the OS pick a free port. The listener is then stopped so
            // that the service host can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _uri = "net.tcp://127.0.0.1:" + port + "/Destiny";
            _host = new ServiceHost(new DestinyServiceStandIn(Serial, _spectrum));
            _host.AddServiceEndpoint(typeof(IDestinyServiceEx), DefaultBindings.CreateNetTcpBinding(), _uri);
            _host.Open();
        }

        public void Dispose()
        {
            _host.Abort();
        }

        /// <summary>
        /// The driver keeps its CSV files in a Destiny subfolder of ApplicationData.
        /// </summary>
        string DestinyFile(string name) => Path.Combine(_profile, "Destiny", name);

        void Connect()
        {
            string uri, serial, name, version;
            // The serial is empty, so the connection goes by URI alone; 1 means success.
            Assert.Equal(1, UnmanagedClientAccess.spInitializeEx(_uri, out uri, "", out serial, out name, out version, "ENU"));
        }

        [Fact]
        public void Initialize_ConnectsByUriThenBySavedSerial_DeleteUriForgetsTheDevice()
        {
            string uri, serial, name, version;
            Assert.Equal(1, UnmanagedClientAccess.spInitializeEx(_uri, out uri, "", out serial, out name, out version, "DEU"));
            Assert.Equal(new[] { _uri, Serial, "SpectraVision", "1.0.0" }, new[] { uri, serial, name, version });
            // Connecting stores exactly one line of the form "uri,serial".
            Assert.Equal(new[] { _uri + "," + Serial }, File.ReadAllLines(DestinyFile("Destiny.SerialAddress.csv")));
            Assert.True(UnmanagedClientAccess.spIsConnected());

            UnmanagedClientAccess.spDeleteURI();
            string uriInOut = "", serialInOut = Serial, nameOut = "", versionOut = "", lang = "ENU";
            var parameters = new SpectroParams();
            var description = new SpecDescr();
            // The URI was deleted but the serial is still given, so the driver must find the
            // address again from the saved serial. It returns that address in uriInOut.
            Assert.Equal(1, UnmanagedClientAccess.spInitialize(ref uriInOut, ref serialInOut, ref nameOut, ref versionOut, ref lang, ref parameters, ref description));
            Assert.Equal(new[] { _uri, Serial, "SpectraVision", "1.0.0" }, new[] { uriInOut, serialInOut, nameOut, versionOut });
            // len 31 matches the 31 reflectances that spMeasure hands back.
            Assert.Equal(31, description.len);

            // With neither an address nor a serial left, only the device dialog could connect; it
            // fails here, and the driver's assembly resolve handler is removed all the same.
            UnmanagedClientAccess.spDeleteURI();
            uriInOut = serialInOut = "";
            // The handler count is taken before the failing call, so the assertion shows the call
            // leaves the count unchanged.
            int handlers = ResolveHandlerCount();
            Assert.Equal(0, UnmanagedClientAccess.spInitialize(ref uriInOut, ref serialInOut, ref nameOut, ref versionOut, ref lang, ref parameters, ref description));
            Assert.Equal(handlers, ResolveHandlerCount());
        }

        static int ResolveHandlerCount()
        {
            // Reads the event's private backing field by its name in the runtime. A null delegate
            // means no handlers, which counts as 0.
            var field = typeof(AppDomain).GetField("AssemblyResolve", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            return ((Delegate)field.GetValue(AppDomain.CurrentDomain))?.GetInvocationList().Length ?? 0;
        }

        [Fact]
        public void Measure_FailsUntilCalibratedThenReturnsRemission()
        {
            Connect();
            var remission = new float[256];
            Assert.False(UnmanagedClientAccess.spMeasure(remission));

            Assert.True(UnmanagedClientAccess.spCalibrateBlack());
            Assert.True(UnmanagedClientAccess.spCalibrateWhite());
            Assert.True(UnmanagedClientAccess.spIsCalibrated());

            Assert.True(UnmanagedClientAccess.spMeasure(remission));
            Assert.Equal(_spectrum.Select(v => v / 100), remission.Take(31));
        }

        [Fact]
        public void Calibration_IsReportedWithItsTimeThroughTheCommunicator()
        {
            var (found, communicator) = DestinyAPI.CreateCommunicator(_uri);
            Assert.True(found);
            Assert.True(communicator.CalibrateBlack(false, false, false));
            Assert.True(communicator.CalibrateWhite(false, false, false));

            ConditionStatus status = communicator.GetCurrentConditionStatus();
            Assert.True(status.IsCalibrated);
            // Both strings come from the same stored calibration time, so they match.
            Assert.Equal(status.CalibratedAt.ToString(), communicator.GetCalibrationDateTime());
            Assert.True(communicator.Measure("tile", false).Result);
            Assert.Equal("tile", communicator.GetLatestMeasurement("other").NameIdentifier);
        }

        [Fact]
        public void Conditions_SetUvFilterAndSpecular()
        {
            Connect();
            Assert.True(UnmanagedClientAccess.spSetUVFilter(2));
            Assert.Equal(2, UnmanagedClientAccess.spGetUVFilter());
            // 'I' includes specular and 'E' excludes it. Any other letter is refused with false.
            Assert.True(UnmanagedClientAccess.spSetSpecular((byte)'I'));
            Assert.True(UnmanagedClientAccess.spSetSpecular((byte)'E'));
            Assert.False(UnmanagedClientAccess.spSetSpecular((byte)'X'));
        }

        [Fact]
        public void SaveAddress_AddsEachAddressOnce()
        {
            Assert.True(UnmanagedClientAccess.spSaveAddress(_uri));
            Assert.True(UnmanagedClientAccess.spSaveAddress("net.tcp://127.0.0.1:1/Other"));
            Assert.True(UnmanagedClientAccess.spSaveAddress(_uri));
            // The third call with the same URI adds no line, and the first two keep their order.
            Assert.Equal(new[] { _uri, "net.tcp://127.0.0.1:1/Other" }, File.ReadAllLines(DestinyFile("Destiny.DeviceList.csv")));
        }

        [Fact]
        public void DstySelect_HandsThePathAndUriToTheProgram()
        {
            Connect();
            // A DSTY_Select of the test's own beside the driver, started from another folder,
            // records what it is given.
            string received = Path.Combine(_profile, "received.txt");
            string program = Path.Combine(Path.GetDirectoryName(typeof(UnmanagedClientAccess).Assembly.Location), "DSTY_Select");
            // The script takes the language as its argument and reads the path and the URI as two
            // lines of standard input. It writes all three, one per line, into received.txt. The
            // script needs /bin/sh and chmod.
            File.WriteAllText(program, "#!/bin/sh\nread -r p\nread -r u\nprintf '%s\\n' \"$1\" \"$p\" \"$u\" > '" + received + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + program).WaitForExit();
            string folder = Environment.CurrentDirectory;
            // Changing the working folder shows that the driver finds DSTY_Select beside its
            // assembly, not in the current folder.
            Environment.CurrentDirectory = _profile;
            try
            {
                Assert.Equal(1, UnmanagedClientAccess.DSTY_Select("/samples/one"));
            }
            finally
            {
                Environment.CurrentDirectory = folder;
                // The script is deleted even when the assertion fails, so it never stays beside
                // the driver.
                File.Delete(program);
            }
            // ENU is the language that Connect passed to spInitializeEx.
            Assert.Equal(new[] { "ENU", "/samples/one", _uri }, File.ReadAllLines(received));
        }

        [Fact]
        public void CreateLchImages_WritesTheRegionFiles()
        {
            string root = LchConversionTests.CopySample();
            UnmanagedClientAccess.CreateLchImages(root, "regions.csv", "sampleXYZ.txt");
            // Only the presence of one region file is checked, not its contents.
            Assert.True(File.Exists(Path.Combine(root, "b", "Grass-3.lch")));
        }

        [Fact]
        public void LocalizationHandler_GivesBuiltInTextOrAPlaceholder()
        {
            Assert.Equal("Calibrating White Reference", LocalizationHandler.GetString("ID_WHITECAL"));
            // An ID with no built-in text gives "String Resource " followed by the ID.
            Assert.Equal("String Resource ID_NOPE", LocalizationHandler.GetString("ID_NOPE"));
        }

        [Fact]
        public void TextFileLogger_AppendsEntries()
        {
            string id = Guid.NewGuid().ToString("N");
            var logger = new TextFileLogger();
            logger.Log("first " + id, "Caller");
            logger.Text("second " + id);

            // On Unix the backslashes are not separators, so GetFullPath makes this one folder
            // name under the current folder.
            string folder = "C:\\DestinyDevice\\Logs";
            // Single picks the one log file that holds this run's id, so older log files in the
            // folder do not interfere.
            string log = Directory.GetFiles(Path.GetFullPath(folder)).Select(File.ReadAllText).Single(text => text.Contains(id));
            Assert.Contains("Caller ", log);
            Assert.Contains(": first " + id, log);
            // The Text entry is written last and ends with a newline.
            Assert.EndsWith("second " + id + Environment.NewLine, log);
        }
    }
}
