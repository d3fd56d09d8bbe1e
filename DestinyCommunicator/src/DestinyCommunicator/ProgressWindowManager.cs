/*
 * Defines event payloads for capture progress messages and sample images, a localization lookup,
 * and a manager that shows a SampleImageViewer window on its own STA thread. LocalizationHandler
 * loads a localization assembly from disk by reflection the first time it is used, and falls back
 * to the built-in LanguageStrings resources. ProgressWindowManager.Start opens the window and
 * subscribes it to private events. The two Raise methods and Stop fire those events on thread-pool
 * tasks. WaitForResult or Stop then joins the window thread, and the window's Result is copied
 * back when it closes.
 */
using Selvera.Destiny.ServiceModel;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DestinyCommunicator
{
    /// <summary>
    /// Interface EventArgs to send Message from communictor to UI
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        private CaptureProgressUpdate _message;
        /// <summary>
        /// Gets or sets message.
        /// </summary>
        /// <value>
        /// Message
        /// </value>
        public CaptureProgressUpdate Message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
            }
        }
    }

    /// <summary>
    /// Interface EventArgs to send New Image From communicator to UI
    /// </summary>
    public class SampleImageAvailableEventArgs : EventArgs
    {
        private byte[] _image;

        /// <summary>
        /// Gets or sets the image.
        /// </summary>
        /// <value>
        /// The image.
        /// </value>
        public byte[] Image
        {
            get { return _image; }
            set { _image = value; }
        }
    }

    /// <summary>
    /// Reflection state is kept in static fields, so one loaded localization assembly and one
    /// culture setting serve the whole process.
    /// </summary>
    public static class LocalizationHandler
    {
        static MethodInfo getStringMethod = null;
        static MethodInfo setCultureMethod = null;
        static bool initialized = false;

        /// <summary>
        /// Initializes the localization handler from the localization assembly.
        /// </summary>
        /// <param name="culture"></param>
        public static void Initialize(string culture = "")
        {
            try
            {
                // The DLL path is built from the folder of the executing assembly, under a
                // DestinyLocalization subfolder.
                string listenerAssemblyFile = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                listenerAssemblyFile += @"\DestinyLocalization\DestinyLocalization.dll";

                Assembly assembly = System.Reflection.Assembly.LoadFrom(listenerAssemblyFile);

                Type[] exportedTypes = assembly.GetTypes();

                if (exportedTypes.Length > 0)
                {
                    // SingleOrDefault throws if several types are named Interface; the catch below
                    // then marks the handler initialized.
                    Type mainType = exportedTypes.SingleOrDefault(t => t.Name == "Interface");

                    if (mainType != null)
                    {
                        // GetMethod finds public methods by name only, and both are later invoked
                        // with a null target, so they are used as static methods.
                        MethodInfo mi = mainType.GetMethod("GetString");
                        if (mi != null)
                            getStringMethod = mi;
                        else
                            return;

                        MethodInfo mi2 = mainType.GetMethod("SetCulture");
                        if (mi2 != null)
                            setCultureMethod = mi2;
                        else
                            return;
                    }
                    else
                        return;
                }
                else
                    return;

                // The default empty culture skips SetCulture and leaves the assembly's own culture
                // in place.
                if (culture != "")
                    SetCulture(culture);

                // The early returns above leave initialized false, so each later GetString or
                // SetCulture call tries the whole load again.
                initialized = true;
            }
            catch (System.Exception)
            {
                // After any exception there is no retry. If both methods were already found, for
                // example when SetCulture threw, GetString still uses the loaded assembly.
                initialized = true;
            }
        }

        /// <summary>
        /// Gets the string resource from the loaded localized language assembly.
        /// </summary>
        /// <param name="id">Id of the string resource.</param>
        /// <returns></returns>
        public static string GetString(string id)
        {
            string returnValue = "";

            if (!initialized)
                Initialize();

            // A null method means no localization assembly is in use, so strings come from the
            // LanguageStrings resources.
            if (getStringMethod == null)
                returnValue = LanguageStrings.ResourceManager.GetString(id);
            else
            {
                try
                {
                    // If the invoked method returns null, ToString throws, and the catch falls
                    // back to the built-in resources.
                    returnValue = getStringMethod.Invoke(null, new object[] { id }).ToString();
                }
                catch
                {
                    returnValue = LanguageStrings.ResourceManager.GetString(id);
                }
            }

            // An id found in neither source yields a visible placeholder, for example id "Title"
            // gives "String Resource Title".
            if (returnValue == null)
                returnValue = "String Resource " + id;

            return returnValue;
        }

        /// <summary>
        /// Sets the culture of the language assembly, if loaded.
        /// </summary>
        /// <param name="culture">The culture to set.</param>
        public static void SetCulture(string culture)
        {
            if (!initialized)
                Initialize();

            if (setCultureMethod == null)
                return;

            // Unlike GetString, nothing here is caught, so an exception thrown by the invoked
            // method reaches the caller.
            setCultureMethod.Invoke(null, new object[] { culture });
        }
    }

    /// <summary>
    /// ProgressWindowManager class
    /// Encapsulates ProgressWindow logic
    /// </summary>
    public class ProgressWindowManager
    {
        public bool Result { get; private set; }

        /// <summary>
        /// Each event starts with an empty delegate, so raising it never needs a null check, even
        /// when no window is subscribed.
        /// </summary>
        private event EventHandler<ProgressEventArgs> ProgressUpdateAvailable = delegate { };
        private event EventHandler<SampleImageAvailableEventArgs> NewImageAvailable = delegate { };
        private event EventHandler WindowCloseEvent = delegate { };

        private Thread _newWindowThread = null;
        private AutoResetEvent _windowloaded = new AutoResetEvent(false);
        private byte[] _cachedImage = null;

        /// <summary>
        /// Handler for Progress Update event
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">ProgressEventArgs</param>
        public void RaiseProgressUpdater(object sender, ProgressEventArgs e)
        {
            // The caller does not wait for the handlers, which run on a thread-pool thread rather
            // than the window's thread.
            Task.Factory.StartNew(() =>
            {
                ProgressUpdateAvailable(this, e);
            });
        }

        /// <summary>
        /// Handler to update latest test sample image (if its available)
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">SampleImageAvailableEventArgs</param>
        public void RaiseSampleImageAvailableHandler(object sender, SampleImageAvailableEventArgs e)
        {
            // Cached in arrival order for any window that Start opens later; each task shows the
            // latest image, whatever order the tasks run in.
            _cachedImage = e.Image;
            Task.Factory.StartNew(() =>
            {
                NewImageAvailable(this, new SampleImageAvailableEventArgs { Image = _cachedImage });
            });
        }

        /// <summary>
        /// Wait for result of capturing action
        /// </summary>
        /// <returns>TRUE if capture is success. FALSE if capture is failed</returns>
        public bool WaitForResult()
        {
            // Join returns only after the window has closed and its dispatcher has stopped, by
            // which time the Closed handler has set Result. The method returns false if Start
            // never ran or the result was already collected.
            if (_newWindowThread != null)
            {
                _newWindowThread.Join();
                _newWindowThread = null;
                return Result;
            }

            return false;
        }

        /// <summary>
        /// Stop 
        /// </summary>
        public void Stop()
        {
            if (_newWindowThread != null)
            {
                // The close request runs on a pool task while this thread blocks in Join. If the
                // window does not close, Stop does not return.
                Task.Factory.StartNew(() =>
                {
                    WindowCloseEvent(this, EventArgs.Empty);
                });

                _newWindowThread.Join();
                _newWindowThread = null;
            }
        }

        public void Start(string title, String message, bool forProgressUpdate = false, bool showViewer = true)
        {
            // The wait handle is reset even when the method returns early below.
            _windowloaded.Reset();

            // Only one window exists at a time, and a Start call while one is open is ignored.
            if (_newWindowThread != null)
                return;

            _newWindowThread = new Thread(() =>
            {

                // This queued action runs once Dispatcher.Run starts pumping messages, and it
                // gives the thread a dispatcher-based synchronization context.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(
                         new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
                }));

                // The window opens with the latest cached image, so an image that arrived before
                // Start is still shown.
                SampleImageViewer tempWindow = new SampleImageViewer(title, message, forProgressUpdate, _cachedImage);

                if (forProgressUpdate)
                {
                    ProgressUpdateAvailable += tempWindow.ProgressUpdater;
                }

                if (showViewer)
                {
                    NewImageAvailable += tempWindow.NewImageAvailable;
                }

                WindowCloseEvent += tempWindow.CanClose;

                tempWindow.Loaded += (s, e) =>
                {
                    _windowloaded.Set();
                };

                // On close the window is removed from all events, so later raises no longer reach
                // it. The shutdown request lets Dispatcher.Run return and the thread end.
                tempWindow.Closed += (s, e) =>
                {
                    if (forProgressUpdate)
                    {
                        ProgressUpdateAvailable -= tempWindow.ProgressUpdater;
                    }

                    if (showViewer)
                    {
                        NewImageAvailable -= tempWindow.NewImageAvailable;
                    }

                    WindowCloseEvent -= tempWindow.CanClose;

                    Dispatcher.CurrentDispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Background);

                    this.Result = tempWindow.Result;
                };
                tempWindow.Show();
                // Dispatcher.Run blocks this thread, pumping messages until the shutdown requested
                // in Closed.
                Dispatcher.Run();
            });

            // WPF windows need an STA thread. Making it a background thread keeps it from holding
            // the process open.
            _newWindowThread.SetApartmentState(ApartmentState.STA);
            _newWindowThread.IsBackground = true;
            _newWindowThread.Start();

            // Start waits up to 1000 ms for Loaded, then returns regardless. Events raised before
            // the window thread has subscribed reach only the empty delegates.
            _windowloaded.WaitOne(1000);
        }
    }
}
