// Stand-in for the instrument's Destiny service: a device is not rebuilt here. It keeps the
// state a driver can see (calibration, specular, UV position) and answers a measurement with the
// spectrum it was given.
using System;
using System.ServiceModel;
using Selvera.Destiny.ServiceModel;

namespace DestinyService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class DestinyServiceStandIn : IDestinyServiceEx
    {
        readonly string _serial;
        readonly float[] _spectrum;
        bool _blackCalibrated, _whiteCalibrated, _specularIncluded;
        int _uvPosition;
        DateTime _calibratedAt = DateTime.MinValue;
        MeasurementData _measurement = new MeasurementData { Result = false, NameIdentifier = "" };

        /// <param name="spectrum">Reflectances in percent, 400 to 700 nm.</param>
        public DestinyServiceStandIn(string serial, float[] spectrum)
        {
            _serial = serial;
            _spectrum = spectrum;
        }

        public string GetDeviceName() { return "Destiny " + _serial; }

        public DeviceSettings GetDeviceSettings()
        {
            return new DeviceSettings { Valid = true, SerialNumber = _serial, FirmwareVersion = new Version(1, 0, 0) };
        }

        public bool CalibrateBlack(bool useCallback = true)
        {
            _blackCalibrated = true;
            return Calibrated(useCallback);
        }

        public bool CalibrateWhite(bool useCallback = true)
        {
            _whiteCalibrated = true;
            return Calibrated(useCallback);
        }

        bool Calibrated(bool useCallback)
        {
            _calibratedAt = DateTime.Now;
            Report(useCallback, "Performed requested operation.");
            return true;
        }

        public bool IsCalibrated() { return _blackCalibrated && _whiteCalibrated; }

        public string GetCalibrationDateTime() { return _calibratedAt.ToString(); }

        public ConditionStatus GetCurrentConditionStatus()
        {
            return new ConditionStatus
            {
                IsSpecularIncluded = _specularIncluded,
                IsCalibrated = IsCalibrated(),
                UVSetting = _uvPosition,
                CalibratedAt = _calibratedAt
            };
        }

        public bool Measure(string nameIdentifier, bool useCallback = true)
        {
            if (!IsCalibrated())
            {
                Report(useCallback, "Not Calibrated!");
                return false;
            }
            _measurement = new MeasurementData
            {
                Result = true,
                NameIdentifier = nameIdentifier,
                SolidColorSpectralData = (float[])_spectrum.Clone()
            };
            Report(useCallback, "Performed requested operation.");
            return true;
        }

        public MeasurementData GetSampleMeasurement() { return _measurement; }

        public void SP_Included() { _specularIncluded = true; }
        public void SP_Excluded() { _specularIncluded = false; }
        public void UV_Reset() { _uvPosition = 0; }
        public void UV_Move(int position) { _uvPosition = position; }

        void Report(bool useCallback, string message)
        {
            if (!useCallback)
                return;
            OperationContext.Current.GetCallbackChannel<IUpdateDestinyCallback>().ProgessUpdate(new CaptureProgressUpdate
            {
                IsSpecularIncluded = _specularIncluded,
                UVSetting = _uvPosition,
                Band = "Home",
                Message = message
            });
        }

        // The interactive calibration (ShowSampleViewAndGetUserInput) calls these two; this
        // stand-in streams no images.
        public void StartStreamSampleViewer() { }
        public void StopStreamSampleViewer() { }

        // The driver never calls the operations below.
        public void SVC_Init() { }
        public string TM_CaptureImageSet(bool deleteImages) { return ""; }
        public void FW_Home() { }
        public void FW_Next() { }
        public void FW_DelaySet(long delay) { }
        public void FW_RampSet(int ramp) { }
        public void FW_PulseWidthSet(int width) { }
        public void FL_Flash() { }
        public void FL_Enable() { }
        public void FL_Disable() { }
        public bool FL_Ready() { return false; }
        public bool HC_Open() { return false; }
        public bool HC_Close() { return false; }
        public bool HC_SetExposureTime(double exposureTime) { return false; }
        public bool HC_Capture(int number, bool external) { return false; }
        public bool HC_WaitForExternalTrigger() { return false; }
        public bool HC_SetTriggerSource(bool external) { return false; }
        public bool HC_SetAveragingFrames(int frames) { return false; }
    }
}
