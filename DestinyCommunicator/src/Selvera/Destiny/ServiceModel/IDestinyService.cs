using System.ServiceModel;
using System.Runtime.Serialization;
using System.ServiceModel.Discovery;

namespace Selvera.Destiny.ServiceModel
{
    /// <summary>
    /// Shared namespace so the service, its extended contract and clients agree on message names.
    /// </summary>
    static class Constants
    {
        public const string ContractNamespace = "http://Selvera.Destiny.ServiceModel";
    }

    [ServiceContract(Namespace = Constants.ContractNamespace)]
    public interface IDestinyService
    {
        [OperationContract]
        void SVC_Init();

        [OperationContract]
        string TM_CaptureImageSet(bool deleteImages);

        [OperationContract]
        string GetDeviceName();

        [OperationContract]
        void FW_Home();

        [OperationContract]
        void FW_Next();

        [OperationContract]
        void FW_DelaySet(long delay);

        [OperationContract]
        void FW_RampSet(int ramp);

        [OperationContract]
        void FW_PulseWidthSet(int width);

        [OperationContract]
        void FL_Flash();

        [OperationContract]
        void FL_Enable();

        [OperationContract]
        void FL_Disable();

        [OperationContract]
        bool FL_Ready();

        [OperationContract]
        void SP_Included();

        [OperationContract]
        void SP_Excluded();

        [OperationContract]
        void UV_Reset();

        [OperationContract]
        void UV_Move(int position);

        [OperationContract]
        bool HC_Open();

        [OperationContract]
        bool HC_Close();

        [OperationContract]
        bool HC_SetExposureTime(double exposureTime);

        [OperationContract]
        bool HC_Capture(int number, bool external);

        [OperationContract]
        bool HC_WaitForExternalTrigger();

        [OperationContract]
        bool HC_SetTriggerSource(bool external);

        [OperationContract]
        bool HC_SetAveragingFrames(int frames);
    }

    /// <summary>
    /// Duplex contract: the device reports progress and live images to the caller through
    /// IUpdateDestinyCallback while these calls run.
    /// </summary>
    [ServiceContract(Namespace = Constants.ContractNamespace, CallbackContract = typeof(IUpdateDestinyCallback))]
    public interface IDestinyServiceEx : IDestinyService
    {
        [OperationContract(IsOneWay=false)]
        bool CalibrateBlack(bool useCallback = true);

        [OperationContract(IsOneWay = false)]
        bool CalibrateWhite(bool useCallback = true);

        [OperationContract(IsOneWay = false)]
        bool Measure(string nameIdentifier, bool useCallback = true);

        [OperationContract(IsOneWay = false)]
        ConditionStatus GetCurrentConditionStatus();

        [OperationContract(IsOneWay = false)]
        MeasurementData GetSampleMeasurement();

        [OperationContract(IsOneWay = false)]
        DeviceSettings GetDeviceSettings();

        /// <summary>
        /// One-way, so the call returns without waiting; images then arrive through
        /// SampleImageAvailable.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void StartStreamSampleViewer();

        [OperationContract(IsOneWay = false)]
        void StopStreamSampleViewer();

        [OperationContract(IsOneWay = false)]
        string GetCalibrationDateTime();

        [OperationContract(IsOneWay=false)]
        bool IsCalibrated();
    }


    //The second interface is used as a callback interface for communicating the information concerning the progress and results of the measurement,
    //calibration or sample viewer operations back to the client.

    //Note that the IDestinyServiceEx interface is declared as having the IUpdateDestinyCallback interface as its callback contract. This means that
    //the IUpdateDestinyCallback interface defines the operations that the service can call in the client to communicate the events during the call.

    [ServiceContract]
    public interface IUpdateDestinyCallback
    {
        /// <summary>
        /// One-way, so the service does not block on the client while it processes an update.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ProgessUpdate(CaptureProgressUpdate message);

        [OperationContract(IsOneWay = true)]
        void SampleImageAvailable(byte[] image);
    }
}
