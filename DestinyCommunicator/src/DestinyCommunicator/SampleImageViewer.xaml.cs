/*
 * Shows a window with a status message, a band label and a live image while a device operation
 * runs, or works as an OK/Cancel prompt. NewImageAvailable, ProgressUpdater and CanClose have
 * event-handler signatures and may be raised off the UI thread, so each one runs its work through
 * Dispatcher.Invoke. Incoming image bytes are decoded into a fully loaded bitmap. Progress
 * messages that match fixed English phrases are swapped for localized text before they are shown.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace DestinyCommunicator
{
    /// <summary>
    /// Interaction logic for SampleImageViewer.xaml
    /// </summary>
    public partial class SampleImageViewer : Window
    {
        /// <summary>
        /// True only after OK is clicked. Cancel sets it to false. Closing the window any other way
        /// leaves its current value, which is false by default.
        /// </summary>
        public bool Result { get; set; }

        public SampleImageViewer()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        /// <summary>
        /// When forProgressUpdate is true (the default), both buttons are hidden, so the window
        /// closes only through CanClose or the window frame. startImage is shown only in that mode.
        /// </summary>
        public SampleImageViewer(string title,string message, bool forProgressUpdate = true, byte[] startImage = null)
        {
            InitializeComponent();
            this.DataContext = this;
            Title = title;
            MessageText.Text = message;
            if (forProgressUpdate)
            {
                OKButton.Visibility = Visibility.Hidden;
                CancelButton.Visibility = Visibility.Hidden;
                if (startImage != null)
                {
                    LiveFeedImage.Source = CreateImage(startImage);
                }
            }
            textBlock.Text = LocalizationHandler.GetString("ID_SAMPLEVIEW");
            OKButton.Content = LocalizationHandler.GetString("ID_OK");
            CancelButton.Content = LocalizationHandler.GetString("ID_CANCEL");
        }

        /// <summary>
        /// Uses CacheOption OnLoad so the whole image is read during EndInit. The stream can then
        /// be disposed at the end of the using block and the returned bitmap still works.
        /// </summary>
        private BitmapImage CreateImage(byte[] image)
        {
            BitmapImage bitmap = new BitmapImage();
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(image))
            {
                stream.Position = 0;
                bitmap.BeginInit();
                bitmap.StreamSource = stream;
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
            }
            return bitmap;
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the raising thread until the new source is set, so each frame
        /// is applied before that thread can hand over the next one.
        /// </summary>
        public void NewImageAvailable(object sender, SampleImageAvailableEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                LiveFeedImage.Source = CreateImage(e.Image);
            });
        }

        public void ProgressUpdater(object sender, ProgressEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                HandleMessage(e.Message.Message,e.Message.Band);
            });
        }

        public void CanClose(object sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                Close();
            });
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {

            Result = false;
            Close();
        }

        private void OKClick(object sender, RoutedEventArgs e)
        {
            Result = true;
            Close();
        }

        /// <summary>
        /// A message that exactly matches one of the five phrases is replaced by localized text;
        /// any other message is shown unchanged. A band of Home is shown as empty, so the label
        /// ends right after ": ".
        /// </summary>
        private void HandleMessage(string message, string band = "")
        {
            switch (message)
            {
                case "Initializing...":
                    message = LocalizationHandler.GetString("ID_INITIALIZE");
                    break;
                case "Capturing Image...":
                    message = LocalizationHandler.GetString("ID_CAPTURE");
                    break;
                case "Performed requested operation.":
                    message = LocalizationHandler.GetString("ID_OPERATION");
                    break;
                case "Not Calibrated!":
                    message = LocalizationHandler.GetString("ID_NOTCALIB");
                    break;
                case "Applying correlation...":
                    message = LocalizationHandler.GetString("ID_CORRELATION");
                    break;
                default:
                    break;
            }
            if (band == "Home") band = "";
            BandText.Text = LocalizationHandler.GetString("ID_BAND") + ": " + band;
            MessageText.Text = message;
        }
    }
}
