/*
 * Exposes static entry points that let an unmanaged caller initialize, query, calibrate and
 * measure with a spectral device through the communicator, plus helpers that run an external
 * selection tool and generate Lch images. Connection state lives in static fields. uri and
 * passedSerial steer every CreateCommunicator call, and prevURI/prevSerial hold a fallback pair
 * that CheckCommunicator restores after a failed connection. spInitialize or spInitializeEx set
 * the language, record the URI or serial and save the serial/address pair. Every other device
 * entry point opens a fresh communicator through CreateCommunicator, which also overwrites uri
 * when it connects. Two files under the user's application data folder keep known addresses and
 * serial/address pairs.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using System.ServiceModel;
using System.Windows;
using System.Collections;
using DestinyCommunicator;
using System.Diagnostics;
using Selvera.Destiny.LchConversion;
using Selvera.Destiny.ServiceModel;

namespace DestinyCommunicator
{
    internal class UnmanagedClientAccess 
    {
        /// <summary>
        /// Win32 call that ActivateApp uses to bring the launched tool's main window to the front.
        /// </summary>
        [DllImport("User32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// The last known endpoint. When non-null it takes priority over the serial and over
        /// discovery, and a successful CreateCommunicator replaces it with the endpoint actually
        /// connected.
        /// </summary>
        static string uri = null;
        /// <summary>
        /// Three-letter language code passed to the selection tool. HandleLanguageCode changes it
        /// only to a code it recognizes and otherwise resets it to ENU.
        /// </summary>
        static string matlabLang = "ENU";
        static string langCode = "ENU";
        /// <summary>
        /// Serial number requested by the caller. An empty string means no serial preference.
        /// </summary>
        private static string passedSerial = "";
        /// <summary>
        /// prevSerial and prevURI keep the last net.tcp target cleared by spDeleteURI;
        /// CheckCommunicator falls back to them.
        /// </summary>
        private static string prevSerial = "";
        private static string prevURI = null;

        static Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            Assembly curAssem = System.Reflection.Assembly.GetExecutingAssembly();

            string dllName = args.Name;
            if (args.Name.Contains(","))
                dllName = dllName.Substring(0, dllName.IndexOf(",")).Trim();
            
            if (dllName.ToLower().Contains(".resources"))
                return null;
            if (!dllName.ToLower().Contains(".resources"))
            {
                dllName = dllName + ".dll";
                string assemPath = System.IO.Path.GetDirectoryName(curAssem.Location);
                string fullPath = System.IO.Path.Combine(assemPath, dllName);
                Uri fullPath1 = new Uri(fullPath);
                Assembly MyAssembly = null;
                string path = fullPath1.ToString();
                try
                {
                    MyAssembly = Assembly.LoadFrom(path);
                }
                catch (Exception e)
                {
                    MessageBox.Show("ResolveEventHandler  >>" + dllName + "<< " + e.Message);
                }
                return MyAssembly;
            }
            return null;
        }

        /// <summary>
        /// Connection order: the remembered URI first, then the passed serial number, then plain
        /// discovery. The resolve handler is attached only for the duration of this call, also
        /// when it throws.
        /// </summary>
        private static DestinyCommunicator CreateCommunicator()
        {

            // The handler is attached before any DestinyAPI call so that the communicator's
            // dependencies can be loaded from this assembly's folder.
            ResolveEventHandler handler = new ResolveEventHandler(MyResolveEventHandler);     
            AppDomain.CurrentDomain.AssemblyResolve += handler;
            try
            {
                Tuple<bool, DestinyCommunicator> retVal = null;
                if (uri != null)
                    retVal = DestinyAPI.CreateCommunicator(uri);
                else if (passedSerial != "" && uri == null)
                    retVal = DestinyAPI.CreateCommunicator2(passedSerial);
                else
                    retVal = DestinyAPI.CreateCommunicator();
                // The loop repeats only while a connection succeeds but the device reports an
                // empty name. In that case the device list file is deleted and plain discovery is
                // tried again. If an attempt using a URI or serial fails, plain discovery is
                // tried; if that fails too, or nothing was requested, Item1 is false and the loop
                // ends.
                string name = "";
                do
                {
                    if (retVal.Item1)
                    {

                        name = retVal.Item2.GetDeviceName();
                        if (name == "")
                        {
                            string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                            string file = Path.Combine(System.IO.Path.Combine(folder, "Destiny"), "Destiny.DeviceList.csv");
                            if (File.Exists(file))
                                File.Delete(file);

                            retVal = DestinyAPI.CreateCommunicator();
                        }

                    }
                    else
                    {
                        if (passedSerial != "" || uri != null)
                            retVal = DestinyAPI.CreateCommunicator();
                    }
                } while (retVal.Item1 && name == "");

                // On success the connected endpoint becomes the remembered uri, so later entry
                // points reconnect to the same device.
                if(retVal.Item1)
                    uri = retVal.Item2._endpoint.Uri.ToString();
                if (retVal.Item1)
                    return retVal.Item2;
                return null;
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= handler;
            }

        }

        /// <summary>
        /// Returns 1 and fills the ref parameters on success, 0 otherwise. A non-empty URI is
        /// remembered only if it starts with net.tcp, ignoring case. A serial that differs from the
        /// previous one clears uri, so the serial rather than the old endpoint picks the device. If
        /// a serial is set and the settings come back invalid, one more connection is tried before
        /// giving up. Any exception empties the string outputs and returns 0.
        /// </summary>
        public static int spInitialize(
            [In, Out, MarshalAs(UnmanagedType.BStr)] ref string URI,
            [In, Out, MarshalAs(UnmanagedType.BStr)] ref string lpszSerialNo,
            [In, Out, MarshalAs(UnmanagedType.BStr)] ref string lpSpefName,
            [In, Out, MarshalAs(UnmanagedType.BStr)] ref string lpVersion,
            [In, Out, MarshalAs(UnmanagedType.BStr)] ref string lpLangCode,
            ref SpectroParams lpSpefParms,
            ref SpecDescr lpSpeckDeskr)
        {
            try
            {
                langCode = lpLangCode;
                LocalizationHandler.Initialize("");
                // Besides setting the culture, this fixes matlabLang, which DSTY_Select later
                // passes to the selection tool.
                HandleLanguageCode(langCode);

                if (URI.Length > 0)
                {
                    if (URI.ToLower().StartsWith("net.tcp"))
                        uri = URI;
                }
                if (lpszSerialNo != "")
                {
                    if (passedSerial != lpszSerialNo)
                        uri = null;
                    passedSerial = lpszSerialNo;
                }

                DestinyCommunicator api = CreateCommunicator();

                if (!CheckCommunicator(api))
                {
                    return 0;
                }
                DeviceSettings settings = api.GetDeviceSettings();

                if (passedSerial != "" && !settings.Valid)
                {
                    api = CreateCommunicator();
                    if (!CheckCommunicator(api))
                    {
                        lpSpefName = "";
                        lpVersion = "";

                        return 0;
                    }
                    settings = api.GetDeviceSettings();
                }

                if (!settings.Valid)
                {
                    lpSpefName = "";
                    lpVersion = "";
                    return 0;
                }

                // uri now holds the endpoint actually connected, and it is handed back to the
                // caller for later use.
                if (uri != null)
                    URI = uri.ToString();
                // The version stays "0" when the device reports no firmware version.
                string version = "0";
                var firmwareVersion = settings.FirmwareVersion;
                if (firmwareVersion != null)
                    version = firmwareVersion.ToString(3);
                lpVersion = version;
                lpSpefName = "SpectraVision";
                lpSpefParms = _params;
                lpszSerialNo = settings.SerialNumber;
                // Describes 31 spectral values whose wavelengths start at 400 and step by 10, so
                // the last one is 400 + 30 × 10 = 700.
                lpSpeckDeskr = new SpecDescr() { len = 31, start = 400, width = 10 };
                // Stores which address this serial was reached at, in the serial address file.
                SaveSerialNumber(settings.SerialNumber, uri);
                return 1;
            }
            catch (Exception)
            {

                langCode = "";
                URI = "";
                lpSpefName = "";
                lpVersion = "";
                lpszSerialNo = "";

            }
            return 0;
        }

        /// <summary>
        /// Follows the same steps as spInitialize, but takes narrow input strings and returns
        /// separate output strings. Every output is set to empty first, so each path that returns 0
        /// leaves them empty. Here a new serial does not clear the remembered uri, and no parameter
        /// or spectrum description structs are returned.
        /// </summary>
        public static int spInitializeEx(
            [MarshalAs(UnmanagedType.LPStr)] string URI_in,
            [MarshalAs(UnmanagedType.BStr)] out string URI_out,
            [MarshalAs(UnmanagedType.LPStr)] string lpszSerialNo_in,
            [MarshalAs(UnmanagedType.BStr)] out string lpszSerialNo_out,
            [MarshalAs(UnmanagedType.BStr)] out string lpSpefName,
            [MarshalAs(UnmanagedType.BStr)] out string lpVersion,
            [MarshalAs(UnmanagedType.LPStr)] string lpLangCode)
        {
            try
            {
                URI_out = "";
                lpVersion = "";
                lpSpefName = "";
                lpszSerialNo_out = "";
                 
                langCode = lpLangCode;
                LocalizationHandler.Initialize("");
                HandleLanguageCode(langCode);

                if (URI_in.Length > 0)
                {
                    if (URI_in.ToLower().StartsWith("net.tcp"))
                        uri = URI_in;
                }
                if (lpszSerialNo_in != "")
                {          
                    passedSerial = lpszSerialNo_in;
                }

                DestinyCommunicator api = CreateCommunicator();

                if (!CheckCommunicator(api))
                {
                    return 0;
                }
                DeviceSettings settings = api.GetDeviceSettings();

                if (passedSerial != "" && !settings.Valid)
                {
                    api = CreateCommunicator();
                    if (!CheckCommunicator(api))
                    {                
                        return 0;
                    }
                    settings = api.GetDeviceSettings();
                }

                if (!settings.Valid)
                {                    
                    return 0;
                }

                if (uri != null)
                    URI_out = uri.ToString();
                string version = "0";
                var firmwareVersion = settings.FirmwareVersion;
                if (firmwareVersion != null)
                    version = firmwareVersion.ToString(3);
                lpVersion = version;
                lpSpefName = "SpectraVision";
                lpszSerialNo_out = settings.SerialNumber;
              
                SaveSerialNumber(settings.SerialNumber, uri);

                return 1;
            }
            catch (Exception)
            {
                URI_out = "";
                lpVersion = "";
                lpSpefName = "";
                lpszSerialNo_out = "";

            }
            return 0;
        }
        /// <summary>
        /// Forgets the current target so the next connection uses discovery. A uri starting with
        /// net.tcp (case-sensitive here) and any non-empty serial are first kept in
        /// prevURI/prevSerial for CheckCommunicator to fall back on.
        /// </summary>
        public static void spDeleteURI()
        {
            if (uri != null && uri.StartsWith("net.tcp"))
            {
                prevURI = uri;
                if(passedSerial != "")
                    prevSerial = passedSerial;
            }
            uri = null;
            passedSerial = "";
        }

        /// <summary>
        /// Adds the address as one line of the device list file, creating the folder and file when
        /// absent. If an identical line already exists, the file is left unchanged. Returns true
        /// whenever no exception is thrown.
        /// </summary>
        public static bool spSaveAddress([In, MarshalAs(UnmanagedType.LPStr)] string Address)
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            string path = Path.Combine(folder, "Destiny");

            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            string file = Path.Combine(path,
                "Destiny.DeviceList.csv");
            if (File.Exists(file))
            {
                ArrayList bList = new ArrayList(File.ReadAllLines(file));
                if (bList.Contains(Address))
                    return true;
                bList.Add(Address);
                string[] aux = new string[bList.Count];
                for (int i = 0; i < bList.Count; i++)
                    aux[i] = bList[i].ToString();
                File.WriteAllLines(file, aux);

            }
            else File.WriteAllLines(file, new string[] { Address });
            return true;
        }

        /// <summary>
        /// Takes one measurement without callbacks and writes each spectral value divided by 100
        /// into the caller's buffer; for example, 85.0 becomes 0.85. Buffer entries past the
        /// spectrum's length are not touched. Returns false when no communicator is available or
        /// the measurement reports failure.
        /// </summary>
        public static bool spMeasure([In, Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.R4, SizeConst = 256)]float[] lpRemission)
        {
            bool res = false;
            DestinyCommunicator api = CreateCommunicator();
            if (api == null)
                return res;
            MeasurementData data = api.Measure("", false);
            if (!data.Result)
                return res;
            res = true;
            float[] spectrum = data.SolidColorSpectralData;
            for (int i = 0; i < spectrum.Length; i++)
            {
                lpRemission[i] = spectrum[i] / 100;
            }
            return res;
        }

        public static bool spCalibrateBlack()
        {
            DestinyCommunicator api = CreateCommunicator();
            if (api == null)
                return false;
            bool res = api.CalibrateBlack(false, false, false);
            return res;
        }

        public static bool spCalibrateWhite()
        {
            DestinyCommunicator api = CreateCommunicator();
            if (api == null)
                return false;
            bool res = api.CalibrateWhite(false, false, false);
            return res;
        }

        public static bool spSetUVFilter(Int16 pos)
        {
            bool res = false;
            DestinyCommunicator api = CreateCommunicator();
            if (api == null)
                return res;
            res = api.UV_Move(pos);
            return res;
        }

        /// <summary>
        /// Returns -1 when no communicator or no condition status is available; otherwise returns
        /// the reported UV setting.
        /// </summary>
        public static int spGetUVFilter()
        {
            int pos = -1;
            DestinyCommunicator api = CreateCommunicator();
            if (api == null)
                return pos;
            ConditionStatus status = api.GetCurrentConditionStatus();
            if (status != null)
                pos = status.UVSetting;
            return pos;
        }

        /// <summary>
        /// cmd is compared with character codes: 'I' (73) selects specular included and 'E' (69)
        /// excluded. Any other byte calls nothing and returns false.
        /// </summary>
        public static bool spSetSpecular(Byte cmd)
        {
            bool res = false;
            DestinyCommunicator api = CreateCommunicator();
            if (api == null)
                return res;
            if (cmd == 'I')
                res = api.SP_Included();
            if (cmd == 'E') //'E' Excluded
                res = api.SP_Excluded();
            return res;
        }

        public static bool spIsCalibrated()
        {
            bool res = false;
            DestinyCommunicator api = CreateCommunicator();
            if (api == null)
                return res;
            res = api.IsCalibrated();
            return res;
        }

        /// <summary>
        /// Counts as connected only when a communicator is created and it reports a non-empty
        /// device name.
        /// </summary>
        public static bool spIsConnected()
        {
            DestinyCommunicator api = CreateCommunicator();
            if (api == null)
                return false;
            string name = api.GetDeviceName();
            if (name == null || name == "")
                return false;
            return true;
        }

        /// <summary>
        /// Runs the DSTY_Select executable from this assembly's folder with matlabLang as its
        /// argument. It writes path and then uri to the tool's standard input, one per line, brings
        /// the tool to the front, and polls once a second until it exits. A successful
        /// CreateCommunicator sets uri, which is why the connection comes first. Returns 0 when no
        /// device connects, else 1.
        /// </summary>
        public static int DSTY_Select(string path)
        {
           DestinyCommunicator api = CreateCommunicator();
           if (api == null)
                return 0;
            System.Reflection.Assembly curAssem = System.Reflection.Assembly.GetExecutingAssembly();
            string currentPath = System.IO.Path.GetDirectoryName(curAssem.Location);

            Process process = new Process();
            process.StartInfo.FileName = System.IO.Path.Combine(currentPath, "DSTY_Select");
            process.StartInfo.Arguments = matlabLang;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.WorkingDirectory = currentPath;
            process.Start();

            process.StandardInput.Write(string.Format("{0}\n", path));
            process.StandardInput.Write(string.Format("{0}\n", uri.ToString()));

            // Passes the bare file name, which is the form GetProcessesByName searches for.
            ActivateApp(System.IO.Path.GetFileName(process.StartInfo.FileName));
            do
            {
                process.WaitForExit(1000);
            }
            while (!process.HasExited);
           
            try
            {
                process.Close();
            }
            catch (Exception)
            {

            }
                return 1;
        }

        /// <summary>
        /// Only the first matching process is raised; nothing happens when none is found.
        /// </summary>
        private static void ActivateApp(string processName)
        {          
            Process[] p = Process.GetProcessesByName(processName);
            if (p.Length > 0)
                SetForegroundWindow(p[0].MainWindowHandle);
        }

        /// <summary>
        /// Attaches the assembly resolve handler around generation so the converter's dependencies
        /// load from this assembly's folder.
        /// </summary>
        public static void CreateLchImages(string path, string csvName, string xyzName)
        {
            ResolveEventHandler handler = new ResolveEventHandler(MyResolveEventHandler);
            AppDomain.CurrentDomain.AssemblyResolve += handler;
            CreateLchImages_(path, csvName, xyzName);
            AppDomain.CurrentDomain.AssemblyResolve -= handler;
        }

        /// <summary>
        /// Kept as a separate method so the ImageGenerator type is resolved when this method is
        /// JIT-compiled, which happens after the handler is attached.
        /// </summary>
        private static void CreateLchImages_(string path, string csvName, string xyzName)
        {
            ImageGenerator generator = new ImageGenerator(path, csvName, xyzName);
            generator.Generate();
        }

        /// <summary>
        /// Maps a three-letter code to a culture name and sets it. For example, FRA gives fr-FR and
        /// keeps matlabLang as FRA. An unknown code such as XYZ, or null, falls back to en-US with
        /// matlabLang ENU. Matching is case-sensitive, so "fra" counts as unknown.
        /// </summary>
        private static void HandleLanguageCode(string code = "ENU")
        {
            string sys = "";
            switch (code)
            {
                case "CHS":
                    sys = "zh-CN";
                    break;
                case "CHT":
                    sys = "zh-TW";
                    break;
                case "DEU":
                    sys = "de-DE";
                    break;
                case "ESP":
                    sys = "es-ES";
                    break;
                case "FRA":
                    sys = "fr-FR";
                    break;
                case "ITA":
                    sys = "it-IT";
                    break;
                case "JPN":
                    sys = "ja-JP";
                    break;
                case "POL":
                    sys = "pl-PL";
                    break;
                case "POR":
                    sys = "pt-PT";
                    break;
                case "TUR":
                    sys = "tr-TR";
                    break;
                case "ENU":
                    sys = "en-US";
                    break;
                default:
                    break;
            }
            if (sys != "")
                matlabLang = code;
            else
            {
                matlabLang = "ENU";
                sys = "en-US";
            }
            LocalizationHandler.SetCulture(sys);           
        }

        /// <summary>
        /// After a failed connection, restores the pair saved by spDeleteURI when both parts exist.
        /// Otherwise it clears uri and passedSerial so the next attempt uses plain discovery.
        /// Returns whether the communicator exists.
        /// </summary>
        private static bool CheckCommunicator(DestinyCommunicator api)
        {
            if (api == null)
            {
                if (prevURI != null && prevSerial != "")
                {
                    passedSerial = prevSerial;
                    uri = prevURI;
                }
                else
                {
                    passedSerial = "";
                    uri = null;
                }

                return false;
            }
            return true;
        }

        /// <summary>
        /// Copied out unchanged to the caller of spInitialize.
        /// </summary>
        static private SpectroParams _params;

        /// <summary>
        /// Keeps one "address,serial" line per serial in the serial address file, replacing the
        /// first line that ends with ",serial" or appending a new one.
        /// </summary>
        private static void SaveSerialNumber(string serial, string address)
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string path = Path.Combine(folder, "Destiny");
            Directory.CreateDirectory(path);
            string file = Path.Combine(path, "Destiny.SerialAddress.csv");
            // A missing file is treated as empty, so the first save writes a single line.
            string[] mtFile = new string[0];
            if (File.Exists(file))
                mtFile = File.ReadAllLines(file);

            bool isAlready = false;
            for (int i = 0; i < mtFile.Length; i++)
            {
                if (mtFile[i].EndsWith("," + serial))
                {
                    isAlready = true;
                    mtFile[i] = address + "," + serial;
                    File.WriteAllLines(file, mtFile);
                    break;
                }
            }
            if (!isAlready)
            {
                string[] aux = new string[mtFile.Length + 1];
                mtFile.CopyTo(aux, 0);
                aux[mtFile.Length] = address + "," + serial;
                File.WriteAllLines(file, aux);
            }
        }
        
    } 
}
