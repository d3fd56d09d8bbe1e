/*
 * A WPF dialog for choosing the network address of a device that offers IDestinyServiceEx. It
 * first fills the list from a cached CSV file under the roaming application data folder. It then
 * runs a ten-second UDP discovery search. Each cached or discovered address is checked by opening
 * a duplex TCP channel with a one-second timeout and asking for the device name, and only
 * addresses that answer are listed. Choosing a device writes the list back to the cache, stores
 * the address in Result and closes the dialog with DialogResult true.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Selvera.Destiny.ServiceModel;
using DestinyService;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Input;
using System.Net.NetworkInformation;
using System.ServiceModel.Discovery;

namespace DestinyCommunicator
{
  /// <summary>
  /// Interaction logic for SelectDevice.xaml
  /// </summary>
  [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant)]
  public partial class SelectDevice : Window, IUpdateDestinyCallback
  {
    public ObservableCollection<DiscoveredDeviceInfo> Addresses { get; private set; }
    public ICommand SelectCommand { get; private set; }
    public ICommand SearchCommand { get; private set; }
    public EndpointAddress Result { get; private set; }

    public string StatusText { get { return (String)this.GetValue(StatusTextProperty); } set { this.SetValue(StatusTextProperty, value); } }
    public string SelectText { get { return (String)this.GetValue(SelectTextProperty); } set { this.SetValue(SelectTextProperty, value); } }
    public string CancelText { get { return (string)this.GetValue(CancelTextProperty); } set { this.SetValue(CancelTextProperty, value); } }
    /// <summary>
    /// Besides swapping the status text, the setter calls InvalidateRequerySuggested so that the
    /// Search command's CanExecute check, which needs FindProgress false, runs again when a search
    /// starts or ends.
    /// </summary>
    public bool FindProgress { get { return (bool)this.GetValue(FindProgressProperty); } set { this.SetValue(FindProgressProperty, value); if (value) { StatusText = LocalizationHandler.GetString("ID_SEARCHING"); } else { StatusText = LocalizationHandler.GetString("ID_SEARCH"); } CommandManager.InvalidateRequerySuggested(); } }
    
    public static readonly DependencyProperty StatusTextProperty = DependencyProperty.Register("StatusText", typeof(String), typeof(SelectDevice));
    public static readonly DependencyProperty SelectTextProperty = DependencyProperty.Register("SelectText", typeof(String), typeof(SelectDevice));
    public static readonly DependencyProperty CancelTextProperty = DependencyProperty.Register("CancelText", typeof(String), typeof(SelectDevice));
    public static readonly DependencyProperty FindProgressProperty = DependencyProperty.Register("FindProgress", typeof(bool), typeof(SelectDevice));

    public SelectDevice()
    {
      InitializeComponent();
      DataContext = this;

      // The whole list is saved, not only the chosen entry. The command is enabled only while the
      // list has a selection, since SelectedIndex -1 means nothing is selected.
      SelectCommand = new RelayCommand(() => { SaveDeviceList(Addresses, GetDeviceCacheFile()); Result = Addresses[listEndpoints.SelectedIndex].Address; DialogResult = true; this.Close(); }, () => listEndpoints.SelectedIndex != -1);
      discoveryProxy.FindProgressChanged += (object sender, FindProgressChangedEventArgs e) => { 
        // Discovery events are marshalled onto the dispatcher thread before the device is checked
        // and added to the bound collection.
        Dispatcher.Invoke(() => {
          var deviceInfoResult = CreateDeviceInfo(e.EndpointDiscoveryMetadata.Address);
          if (deviceInfoResult.Item1)
          {
            // Duplicates are matched by device name, not address. A second endpoint that reports a
            // name already in the list, including one loaded from the cache, is skipped.
            var result = from x in Addresses where x.DeviceName.CompareTo(deviceInfoResult.Item2.DeviceName) == 0 select x;
            if (result.Count() == 0)
              Addresses.Add(deviceInfoResult.Item2);
          }
        });
      };
      discoveryProxy.FindCompleted += (object sender, FindCompletedEventArgs e) => Dispatcher.Invoke(() => { FindProgress = false; });
      SearchCommand = new RelayCommand(() =>
      {
        // The list is cleared before each new search, and setting FindProgress disables Search
        // until FindCompleted resets it.
        Addresses.Clear(); discoveryProxy.FindAsync(criterion);
        FindProgress = true;
      }, () => !FindProgress);

      StatusText = LocalizationHandler.GetString("ID_SEARCH");
      SelectText = LocalizationHandler.GetString("ID_SELECT");
      CancelText = LocalizationHandler.GetString("ID_CANCEL");

      // Addresses is filled before the first search starts, because the progress handler adds to
      // this collection.
      Addresses = GetDeviceListFromCache(GetDeviceCacheFile());
      discoveryProxy.FindAsync(criterion);
      FindProgress = true;
      // Closing the dialog, by selecting or cancelling, ends a running search and frees its socket.
      Closed += (s, e) => ((ICommunicationObject)discoveryProxy).Abort();
    }
    private void SaveDeviceList(ObservableCollection<DiscoveredDeviceInfo> Addresses, string file)
    {
      // An empty list never overwrites the cache, so the previous file is kept. Each line holds
      // one absolute URI.
      if (Addresses.Count() > 0)
        File.WriteAllLines(file, Addresses.Select(x => x.Address.Uri.AbsoluteUri));
    }

    private ObservableCollection<DiscoveredDeviceInfo> GetDeviceListFromCache(string file)
    {
      if (File.Exists(file))
      {
        // Only the text before the first comma on each line is used. Each cached address is
        // checked in turn, and addresses that fail are dropped.
        var endpoints = from x in File.ReadAllLines(file)
                        select x.Trim().Split(',')[0] into addr 
                        select new EndpointAddress(addr) into epa
                        select CreateDeviceInfo(epa) into rsp
                        where rsp.Item1
                        select rsp.Item2;
        return new ObservableCollection<DiscoveredDeviceInfo>(endpoints);
      }
      else
        return new ObservableCollection<DiscoveredDeviceInfo>();
    }

    private string GetDeviceCacheFile()
    {
      // The path resolves to Destiny\Destiny.DeviceList.csv under the roaming application data
      // folder, and the folder is created if it is missing.
      var appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      var directory = System.IO.Path.Combine(appdata, "Destiny");
      if (!System.IO.Directory.Exists(directory))
      {
        System.IO.Directory.CreateDirectory(directory);
      }
      return System.IO.Path.Combine(directory, "Destiny.DeviceList.csv");
    }

    private Tuple<bool, DiscoveredDeviceInfo> CreateDeviceInfo(EndpointAddress address)
    {
      var transportBinding = DestinyService.Contracts.DefaultBindings.CreateNetTcpBinding();
      // The contract is duplex, so this window is passed as the callback instance, which is why
      // the class implements IUpdateDestinyCallback.
      DuplexChannelFactory<IDestinyServiceEx> SVCFactory = new DuplexChannelFactory<IDestinyServiceEx>(new InstanceContext(this), transportBinding, address);
      var SVC = SVCFactory.CreateChannel();

      // If either the open or GetDeviceName throws, the exception is swallowed and the method
      // falls through to the false result.
      try
      {
        ((IClientChannel)SVC).Open(new TimeSpan(0, 0, 1));
        var r = new DiscoveredDeviceInfo
        {
          Address = address,
          DeviceName = SVC.GetDeviceName(),
        };
        return Tuple.Create(true, r);
      }
      catch (Exception) {

      }
      finally
      {
        // The finally block also runs after the successful return. An opened channel is closed
        // normally, and any other state is aborted.
        if (((IClientChannel)SVC).State == CommunicationState.Opened)
        {
          ((IClientChannel)SVC).Close();
          SVCFactory.Close();
        }
        else
        {
          ((IClientChannel)SVC).Abort();
          SVCFactory.Abort();
        }
      }
      return Tuple.Create(false,default(DiscoveredDeviceInfo));
    }

    private DiscoveryClient discoveryProxy = new DiscoveryClient(new UdpDiscoveryEndpoint());
    /// <summary>
    /// The search looks only for endpoints of this contract and stops after ten seconds, which
    /// raises FindCompleted.
    /// </summary>
    private FindCriteria criterion = new FindCriteria(typeof(IDestinyServiceEx)) { Duration = new TimeSpan(0, 0, 10) };
    #region Destiny Service Callback
    /// <summary>
    /// The callback members are required by the interface, and these updates are ignored here.
    /// </summary>
    public void ProgessUpdate(CaptureProgressUpdate message)
    {
    }

    public void SampleImageAvailable(byte[] image)
    {
    }
    #endregion
  }
}
