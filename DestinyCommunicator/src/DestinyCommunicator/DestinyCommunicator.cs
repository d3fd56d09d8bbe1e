using System;
using System.Windows;
using System.ServiceModel;
using Selvera.Destiny.ServiceModel;
using DestinyService.Contracts;

namespace DestinyCommunicator
{
    /// <summary>
    /// Reentrant lets the service call back into ProgessUpdate and SampleImageAvailable while one
    /// of this object's own service calls is still waiting for its reply; with single-threaded
    /// callbacks those callbacks would block until the call returned.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class DestinyCommunicator : IUpdateDestinyCallback
    {
        public EndpointAddress _endpoint;
        NetTcpBinding _binding = DefaultBindings.CreateNetTcpBinding();

        //Define the events
        public event EventHandler<ProgressEventArgs> RaiseProgressUpdateAvailable = delegate { };
        /// <summary>
        /// Both events start with an empty delegate, so raising them never needs a null check.
        /// </summary>
        public event EventHandler<SampleImageAvailableEventArgs> RaiseSampleImageAvailable = delegate { };
        ProgressWindowManager progressWindowManager = new ProgressWindowManager();

        //Recent measurement is store for performance.
        MeasurementData _recentMeasurement = new MeasurementData { Result = false, NameIdentifier = "" };

        ~DestinyCommunicator() { }

        public DestinyCommunicator() { }
        public DestinyCommunicator(EndpointAddress endpoint) { InitCommunicator(endpoint); }

        public void InitCommunicator(EndpointAddress endpoint)
        {
            _endpoint = endpoint;

            // Removed first, so that calling this again on the same instance keeps one handler each.
            RaiseProgressUpdateAvailable -= new EventHandler<ProgressEventArgs>(progressWindowManager.RaiseProgressUpdater);
            RaiseSampleImageAvailable -= new EventHandler<SampleImageAvailableEventArgs>(progressWindowManager.RaiseSampleImageAvailableHandler);
            RaiseProgressUpdateAvailable += new EventHandler<ProgressEventArgs>(progressWindowManager.RaiseProgressUpdater);
            RaiseSampleImageAvailable += new EventHandler<SampleImageAvailableEventArgs>(progressWindowManager.RaiseSampleImageAvailableHandler);


        }

        //Open message based communication with the service.
        //This function will show a window allowing the user to select one the instrument.
        public bool OpenCommunicator(){ return OpenCommunicator(null); }
        /// <summary>
        /// A non-null URI skips the selection dialog. A malformed URI throws from new Uri instead
        /// of returning false.
        /// </summary>
        public bool OpenCommunicator(string URI)
        {

            EndpointAddress MyEndpoint = null;
            if (URI != null) MyEndpoint = new EndpointAddress(new Uri(URI), new System.ServiceModel.Channels.AddressHeader[] { });
            if (MyEndpoint == null) MyEndpoint = SelectInstrument();
            // A cancelled dialog returns false and leaves any earlier endpoint in place.
            if (MyEndpoint == null) return false;
            
            InitCommunicator(MyEndpoint);
            return true;
        }

        private EndpointAddress SelectInstrument()
        {
            try
            {
                //Call the DiscoveryClient to discover all available instruments.
                SelectDevice MySelectDevice = new SelectDevice();

                bool? Result = MySelectDevice.ShowDialog();
                // Result == true already rules out null.
                if (Result == true && Result != null)
                {
                    return MySelectDevice.Result;
                }
                else return null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public ConditionStatus GetCurrentConditionStatus()
        {
            return ExecuteServiceCall<ConditionStatus>(
                //Function to call
                (proxy => { return proxy.GetCurrentConditionStatus(); }),
                //Default return value.
                new ConditionStatus { IsCalibrated = false, CalibratedAt = DateTime.MinValue });
        }
        public bool IsCalibrated()
        {
            return ExecuteServiceCall<bool>(
                //Function to call
                (proxy => { return proxy.IsCalibrated(); }),
                //Default return value.
                false);
        }

        public string GetCalibrationDateTime()
        {
            // The default is DateTime.MinValue formatted in the current culture, so callers cannot
            // tell it apart from a real date by format alone.
            return ExecuteServiceCall<string>(
                //Function to call
                (proxy => { return proxy.GetCalibrationDateTime(); }),
                //Default return value.
                DateTime.MinValue.ToString());
        }

        public MeasurementData GetLatestMeasurement(string name)
        {
            // The cache is keyed only by name. String.CompareTo is culture-sensitive, and a null
            // name always compares as unequal, so null never hits the cache. A hit needs the
            // NameIdentifier stored from the last result to match.
            if (_recentMeasurement.NameIdentifier.CompareTo(name) == 0)
            {
                //If search for same measurement then return previously stored measurement data for performance.
                return _recentMeasurement;
            }
            else
            {
                //If required measurement data are not stored then reset the _recentMeasurement and get latest measurement data.
                _recentMeasurement = new MeasurementData { Result = false, NameIdentifier = "" };
                // If the call fails, the Result = false placeholder stays cached under its own
                // NameIdentifier.
                _recentMeasurement = ExecuteServiceCall<MeasurementData>(
                    (proxy => { return proxy.GetSampleMeasurement(); }),
                    _recentMeasurement);

                return _recentMeasurement;
            }
        }

        public MeasurementData MeasureWithSampleViewer(string name = "", string lang = "en-US")
        {
            LocalizationHandler.Initialize(lang);

            //Reset the _recentMeasurement
            _recentMeasurement = new MeasurementData { Result = false, NameIdentifier = "" };

            // If the user cancels or the prompt call fails, the reset placeholder with Result =
            // false is returned and no measurement is taken.
            if (!ShowSampleViewAndGetUserInput(LocalizationHandler.GetString("ID_MEASUREMENT"), LocalizationHandler.GetString("ID_PLACE"))) return _recentMeasurement;

            //First show progress window requiring user to click Cancel or OK. This is to wait till user adjust the sample to sample port.
            //After user close the progress window with OK, Measure function is called to make actual measurement.

            return Measure(name);
        }

        public MeasurementData Measure(string name="", bool forProgressUpdate = true)
        {
            //Reset the _recentMeasurement
            _recentMeasurement = new MeasurementData { Result = false, NameIdentifier = "" };
            // The progress window is started inside the channel's lifetime so that progress
            // callbacks sent during proxy.Measure reach it.
            _recentMeasurement = ExecuteServiceCall<MeasurementData>(
                //Function to call
                (proxy =>
                {
                    //If name parameter is not initialize then use default sample identifier.
                    if (name.Length == 0) name = LocalizationHandler.GetString("ID_SAMPLE");

                    //Update following progress window about measurement is in progress.
                    if (forProgressUpdate) progressWindowManager.Start(LocalizationHandler.GetString("ID_MEASURING"), "", forProgressUpdate, true);

                    //Perform the measurement
                    bool bResult = proxy.Measure(name, forProgressUpdate);

                    //Retreive the measurement data and wait till progress window closes.
                    MeasurementData TempMeasurementData = new MeasurementData { Result = false, NameIdentifier = "" };
                    // Data is downloaded only when the device reports success. Otherwise the
                    // Result = false placeholder is returned and cached.
                    if (bResult)
                    {
                        //Update following progress window about downloading of measurement data.
                        if (forProgressUpdate)
                            ProgessUpdate(new CaptureProgressUpdate
                            {
                                Message = LocalizationHandler.GetString("ID_DOWNLOAD")
                            });

                        TempMeasurementData = proxy.GetSampleMeasurement();
                    }

                    //Close following progress window, if started. If user already hit OK button during further progress operations then this operation is overstep.
                    if (forProgressUpdate) progressWindowManager.Stop();

                    return TempMeasurementData;

                }),
                //Default return value.
                _recentMeasurement);

            return _recentMeasurement;
        }

        public DeviceSettings GetDeviceSettings()
        {
            DeviceSettings TempDeviceSetting = new DeviceSettings();
            TempDeviceSetting.Valid = false;
            return ExecuteServiceCall<DeviceSettings>(
                //Function to call
                (proxy =>{return proxy.GetDeviceSettings();}),
                //Default return value.
                TempDeviceSetting);
        }

        /// <summary>
        /// True only means the call completed without an exception. The device returns nothing to
        /// check.
        /// </summary>
        public bool SP_Included()
        {
            return ExecuteServiceCall<bool>(
                //Function to call
                (proxy => { proxy.SP_Included(); return true; }),
                //Default return value.
                false);
        }

        public bool SP_Excluded()
        {
            return ExecuteServiceCall<bool>(
            //Function to call
            (proxy => { proxy.SP_Excluded(); return true; }),
            //Default return value.
            false);
        }

        public bool UV_Reset()
        {
            return ExecuteServiceCall<bool>(
            //Function to call
            (proxy => { proxy.UV_Reset(); return true; }),
            //Default return value.
            false);
        }

        public bool UV_Move(int position)
        {
            return ExecuteServiceCall<bool>(
                //Function to call
                (proxy => { proxy.UV_Move(position); return true; }),
                //Default return value.
                false);
        }

        public string GetDeviceName()
        {
            return ExecuteServiceCall<string>(
            //Function to call
            (proxy => { return proxy.GetDeviceName(); }),
            //Default return value.
            "");
        }

        public bool CalibrateBlack(bool showProgress = true, bool updateProgress = true, bool showViewer = true)
        {
            return ExecuteServiceCall<bool>(
                //Function to call
                (proxy =>
                {
                    //Start progress update window
                    if (showProgress) progressWindowManager.Start(LocalizationHandler.GetString("ID_BLACKCAL"), "SpectraVision", updateProgress, showViewer);

                    //Perform the Black Calibration
                    bool Result = proxy.CalibrateBlack(updateProgress);

                    //Stop the progress window
                    if (showProgress) progressWindowManager.Stop();

                    return Result;
                }),
                //Default return value.
                false);
        }

        public bool CalibrateWhite(bool showProgress = true, bool updateProgress = true, bool showViewer = true)
        {
            return ExecuteServiceCall<bool>(
                //Function to call
                (proxy =>
                {
                    //Start progress update window
                    if (showProgress)
                    {
                        //Start the progress window
                        progressWindowManager.Start(LocalizationHandler.GetString("ID_WHITECAL"), "SpectraVision", updateProgress, showViewer);
                    }

                    //Perform the White Calibration
                    bool Result = proxy.CalibrateWhite(updateProgress);

                    //Stop the progress window from updating
                    if (showProgress) progressWindowManager.Stop();

                    return Result;
                }),
                //Default return value.
                false);
        }

        /// <summary>
        /// The order is black trap, then white tile. With both conditions the sequence is
        /// SP_Included black, SP_Excluded black, white while SP_Excluded is still set, then
        /// SP_Included white. The device therefore ends in SP_Included. The first failure, a failed
        /// specular switch included, stops the sequence after showing a message. Cancelling a
        /// prompt returns false without a message.
        /// </summary>
        public bool Calibrate(bool bothSpecularConditions = false, bool showViewer = true)
        {
            //First Black Calibration.
            if(!ShowSampleViewAndGetUserInput(LocalizationHandler.GetString("ID_BLACKCAL"), "Place Black Trap and click OK to continue...", showViewer)) return false;

            //Perform the Black Calibration
            bool Result = (!bothSpecularConditions || SP_Included()) && CalibrateBlack();
            if (!Result)
            {
                MessageBox.Show(LocalizationHandler.GetString("ID_BLACKFAILED"), "SpectraVision", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            if (bothSpecularConditions)
            {
                Result = SP_Excluded() && CalibrateBlack();
                if (!Result)
                {
                    MessageBox.Show(LocalizationHandler.GetString("ID_BLACKFAILED"), "SpectraVision", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }
            }

            //Secnond White Calibration.
            if(!ShowSampleViewAndGetUserInput(LocalizationHandler.GetString("ID_WHITECAL"), "Place White Tile and click OK to continue...", showViewer)) return false;

            //Perform the White Calibration
            Result = CalibrateWhite();
            if (!Result)
            {
                MessageBox.Show(LocalizationHandler.GetString("ID_WHITEFAILED"), "SpectraVision", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            if (bothSpecularConditions)
            {
                Result = SP_Included() && CalibrateWhite();
                if (!Result)
                {
                    MessageBox.Show(LocalizationHandler.GetString("ID_WHITEFAILED"), "SpectraVision", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// WaitForResult blocks while the channel stays open, so streamed images keep arriving
        /// through SampleImageAvailable. Streaming is stopped after the user answers and before the
        /// channel is closed.
        /// </summary>
        private bool ShowSampleViewAndGetUserInput(String title, String message, bool showViewer = true)
        {
            return ExecuteServiceCall<bool>(
                //Function to call
                (proxy =>
                {
                    //Start the progress window to show message and Cancel or OK button.
                    progressWindowManager.Start(title, message, false, true);

                    //Start streaming high resolution sample image from the instrument.
                    if (showViewer) proxy.StartStreamSampleViewer();

                    //Wait for user input.
                    bool Result = progressWindowManager.WaitForResult();

                    //Stop streaming high resolution sample image from the instrument.
                    if(showViewer) proxy.StopStreamSampleViewer();

                    return Result;
                }),
                //Default return value.
                false);
        }

        /// <summary>
        /// Every call builds its own factory and channel and closes both before returning, so no
        /// connection outlives a single operation. InstanceContext(this) routes the service's
        /// callbacks to this object. Any exception from the call is caught and defaultValue is
        /// returned, so a false or default result can mean either "the device said no" or "the call
        /// failed". A progress window that the failed call left open is stopped first.
        /// </summary>
        private T ExecuteServiceCall<T>(Func<IDestinyServiceEx, T> functionToCall, T defaultValue)
        {
            DuplexChannelFactory<IDestinyServiceEx> duplexFactory = null;
            IDestinyServiceEx proxy = null;

            try
            {
                // create the channel
                duplexFactory = new DuplexChannelFactory<IDestinyServiceEx>(new InstanceContext(this), _binding, _endpoint);

                proxy = duplexFactory.CreateChannel();

                return functionToCall(proxy);
            }
            catch (Exception ex)
            {
                progressWindowManager.Stop();
                // Catch exceptions generated by proxy, except the EndpointNotFoundException which means server not available.
                if (!(ex is EndpointNotFoundException)) ShowUnexpectedError(ex);
            }
            finally
            {
                try
                {
                    // use a temporary of type IClientChannel
                    var channel = proxy as IClientChannel;
                    if (channel != null)
                    {
                        // Close is only attempted on an Opened channel, with a 3 second limit.
                        // Other states go straight to Dispose.
                        if (channel.State == CommunicationState.Opened) channel.Close(new TimeSpan(0, 0, 0, 3));
                        channel.Dispose();
                    }

                }
                catch (CommunicationException)
                {
                    // A close that fails with a communication error or a timeout is ended with
                    // Abort and swallowed, so the value already computed is still returned.
                    if (proxy != null) ((ICommunicationObject)proxy).Abort();
                }
                catch (TimeoutException)
                {
                    if (proxy != null) ((ICommunicationObject)proxy).Abort();
                }
                catch (System.Exception)
                {
                    // Any other failure while closing is rethrown after the abort, and the caller
                    // gets no return value.
                    if (proxy != null) ((ICommunicationObject)proxy).Abort();
                    throw;
                }
                finally
                {
                    // The factory is closed on every path, including the rethrow above.
                    if(duplexFactory!=null)duplexFactory.Close();
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Kept out of ExecuteServiceCall, so that a runtime without WPF (Mono) can compile that
        /// method and fails only when a message is shown.
        /// </summary>
        private static void ShowUnexpectedError(Exception ex)
        {
            MessageBox.Show(LocalizationHandler.GetString("ID_UNEXPECTED") + ex.Message, "SpectraVision", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        /// <summary>
        /// These two methods are the service's callbacks. They raise the events on whatever thread
        /// WCF delivers the callback on.
        /// </summary>
        public void ProgessUpdate(CaptureProgressUpdate message)
        {
            RaiseProgressUpdateAvailable(this, new ProgressEventArgs { Message = message });
        }

        public void SampleImageAvailable(byte[] image)
        {
            RaiseSampleImageAvailable(this, new SampleImageAvailableEventArgs { Image = image });
        }
    }
}
