/*
 * Shows a window that lists nearby Bluetooth devices and lets the user pair or unpair the selected
 * one, asking for a PIN or a PIN confirmation when pairing needs it. A shared watcher service
 * raises device events, which the window queues onto its UI thread and hands to
 * BTPairingWindowViewModel. That view model keeps an observable list with paired devices first and
 * shows the buttons only on the selected row. A second view model turns a pen status and a battery
 * level into bound text, icon paths and colour strings. ResDictionary loads per-culture key/value
 * text from an XML file; SetResDictionary must run before GetText returns anything but an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using Windows.Devices.Enumeration;
using System.Windows.Controls;
using Windows.ApplicationModel.Core;
using System.Windows.Input;
using MiviTia.Helper;
using MiviTia.Page;
using MiviTia.PageViewModel;
using MiviTia.ItemViewModel;
using MiviTia.Model;
using MiviTia.SCommon;

namespace MiviTia.Page
{
    public partial class BTPairingWindow : Window
    {
        /// <summary>
        /// Created in the constructor. It sets itself as the window's DataContext, so bindings
        /// resolve DeviceItems against it.
        /// </summary>
        private BTPairingWindowViewModel _viewModel;
        private bool IsWatcherNeedStart = false;
        private bool _isBTPairingTrying;
        /// <summary>
        /// Written by the confirmation dialog on the UI thread. The pairing thread reads it only
        /// after _pinConfirmedEvent has been signalled.
        /// </summary>
        private bool _isPINConfirmed;
        /// <summary>
        /// An auto-reset event: each Set releases one WaitOne and then goes back to unsignalled.
        /// Each ConfirmPinMatch request therefore waits for its own answer.
        /// </summary>
        private AutoResetEvent _pinConfirmedEvent = new AutoResetEvent(false);

        public BTPairingWindow()
        {
            InitializeComponent();
            _viewModel = new BTPairingWindowViewModel(this);

            // Watcher events are subscribed in Loaded and unsubscribed in Unloaded, so the
            // handlers are attached to the shared service only while the window is loaded.
            this.Loaded += BTPairingWindow_Loaded;
            this.Unloaded += BTPairingWindow_Unloaded;
        }

        private void BTPairingWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The handlers are attached before StartWatcher, so Added events raised once the
            // watcher runs reach this window.
            BTDeviceService.Instance.Added += DeviceWatcher_Added;
            BTDeviceService.Instance.Updated += DeviceWatcher_Updated;
            BTDeviceService.Instance.Stopped += DeviceWatcher_Stopped;
            BTDeviceService.Instance.EnumerationCompleted += DeviceWatcher_EnumerationCompleted;
            BTDeviceService.Instance.Removed += DeviceWatcher_Removed;
            BTDeviceService.Instance.StartWatcher();
        }

        private void BTPairingWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            BTDeviceService.Instance.Added -= DeviceWatcher_Added;
            BTDeviceService.Instance.Updated -= DeviceWatcher_Updated;
            BTDeviceService.Instance.Stopped -= DeviceWatcher_Stopped;
            BTDeviceService.Instance.EnumerationCompleted -= DeviceWatcher_EnumerationCompleted;
            BTDeviceService.Instance.Removed -= DeviceWatcher_Removed;
            BTDeviceService.Instance.StopWatcher();
            // Unloaded also detaches the Loaded and Unloaded handlers themselves. A window loaded
            // again after this does not subscribe or start the watcher again.
            this.Loaded -= BTPairingWindow_Loaded;
            this.Unloaded -= BTPairingWindow_Unloaded;
        }

        /// <summary>
        /// The lambda is passed as an Action, so the awaited dispatcher operation finishes at the
        /// lambda's first await, not when AddDeviceItem ends.
        /// </summary>
        private async void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation args)
        {
            // We must update the collection on the UI thread because the collection is databound to a UI element.
            await this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(async () =>
            {
                // Make sure device name isn't blank
                if (!String.IsNullOrEmpty(args.Name))
                {
                    // Only devices with a non-empty name enter the list. UpdateDeviceItem changes
                    // only items that already exist; it never adds one.
                    await _viewModel.AddDeviceItem(args);

                    VELVEROPenLogger.Logger(args.Name + " " + args.Id);
                }
            }));
        }

        private async void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            // We must update the collection on the UI thread because the collection is databound to a UI element.
            await this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(async () =>
            {
                await _viewModel.UpdateDeviceItem(args);
            }));
        }

        /// <summary>
        /// No action is taken when the watcher stops or finishes its first pass; the list keeps its
        /// current items.
        /// </summary>
        async void DeviceWatcher_Stopped(DeviceWatcher sender, object args)
        {
        }

        void DeviceWatcher_EnumerationCompleted(DeviceWatcher sender, object args)
        {
        }

        private async void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            // We must update the collection on the UI thread because the collection is databound to a UI element.
            await this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                _viewModel.RemoveDeviceItem(args);
            }));
        }

        /// <summary>
        /// Pair handler. The clicked button's Tag holds the row's DeviceItemViewModel, which
        /// supplies the device and the row state to change.
        /// </summary>
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            DeviceItemViewModel bti = btn.Tag as DeviceItemViewModel;

            // A device that is already paired returns at once, leaving the row state and the
            // buttons unchanged.
            if (bti.DeviceInfo.Pairing.IsPaired)
            {
                return;
            }

            // Marks the row busy and disables both buttons. While pairing runs, BtnRemove_Click's
            // in-progress check then returns early for this row.
            bti.PairingOperationState = DeviceItemViewModel.PairingState.OperationAlreadyInProgress;
            bti.IsPairButtonEnabled = false;
            bti.IsUnpairButtonEnabled = false;
            bti.PairingStateString = "Pairing.............";

            // Setting up custom pairing
            DeviceInformationCustomPairing pairingObj = bti.DeviceInfo.Pairing.Custom;
            
            VELVEROPenLogger.Logger("Pairing kind: " + bti.DeviceInfo.Pairing.ProtectionLevel.ToString());
            VELVEROPenLogger.Logger("Pairing Resulting Protection LEvel :" + BTDeviceService.PairingResultingProtectionLevel);

            // The handler is attached only for this attempt and detached once PairAsync returns,
            // whatever the result status.
            pairingObj.PairingRequested += PairingRequestedHandler;

            // The flags list the pairing ceremonies this window can answer. Windows raises
            // PairingRequested with the kind it chose, and PairingRequestedHandler answers it
            // before PairAsync completes.
            DevicePairingResult result = await pairingObj.PairAsync(DevicePairingKinds.ConfirmOnly | DevicePairingKinds.ProvidePin | DevicePairingKinds.ConfirmPinMatch);
            // Stored in the service's static property and logged at the start of the next pairing
            // attempt.
            BTDeviceService.PairingResultingProtectionLevel = result.ProtectionLevelUsed;
            switch (result.Status)
            {
                case DevicePairingResultStatus.Paired:
                    // Collapses the pair and disconnect buttons on every row; they reappear only
                    // when UpdatePairButton runs for a new selection.
                    _viewModel.HidePairButton();

                    VELVEROPenLogger.Logger("[DevicePairingResultStatus.Paired] Pen is connected!");
                    break;

                // No action beyond the common ending below, which re-enables the buttons.
                case DevicePairingResultStatus.AccessDenied:
                    break;

                case DevicePairingResultStatus.Failed:
                    String errorInfo;
                    // The log entry carries the time, the device name and the device id.
                    errorInfo = "Catch On " + DateTime.Now.ToString() + " with status: DevicePairingResultStatus.Failed.\r\n\r\n";
                    errorInfo += bti.DeviceInfo.Name + "\r\n";
                    errorInfo += "ID: " + bti.DeviceInfo.Id + "\r\n";

                    VELVEROPenLogger.Logger(String.Format("Pairing failed. errorInfo:{0}", errorInfo));
                    break;
            }
            pairingObj.PairingRequested -= PairingRequestedHandler;
            // The operation ends and the buttons are re-enabled for every result status,
            // including AccessDenied and Failed, and the text shows the pairing state again.
            bti.PairingOperationState = DeviceItemViewModel.PairingState.Done;
            bti.UpdatePairingStateMessage();
            bti.IsPairButtonEnabled = true;
            bti.IsUnpairButtonEnabled = true;
        }

        /// <summary>
        /// Runs while PairAsync waits. Both PIN branches block the calling thread until the UI
        /// thread answers, so they rely on this handler being raised on a thread other than the
        /// window's dispatcher thread.
        /// </summary>
        private async void PairingRequestedHandler(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            switch (args.PairingKind)
            {
                case DevicePairingKinds.ConfirmOnly:
                    // A ConfirmOnly request is accepted without asking the user.
                    args.Accept();
                    break;

                case DevicePairingKinds.ProvidePin:
                    // Holding the deferral keeps the pairing from going on until Complete.
                    // Complete runs whether or not a PIN was accepted.
                    var pinDeferral = args.GetDeferral();
                    string pin = null;
                    // The user types the PIN on the window's thread, while this pairing thread waits
                    // for it; an empty answer declines the pairing.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        // Dispatcher.Invoke is synchronous, so pin holds the typed text, or an
                        // empty string after Cancel, once Invoke returns.
                        pin = Microsoft.VisualBasic.Interaction.InputBox("Enter the PIN for this device.", args.DeviceInformation.Name);
                    }));
                    if (!string.IsNullOrEmpty(pin))
                    {
                        args.Accept(pin);
                    }
                    // Completing without Accept leaves the request unaccepted, and the pairing
                    // result then reports that the pairing did not succeed.
                    pinDeferral.Complete();
                    break;

                case DevicePairingKinds.ConfirmPinMatch:
                    var deferral = args.GetDeferral();
                    // Cleared before the prompt so that an answer from an earlier request cannot
                    // carry over.
                    _isPINConfirmed = false;
                    // The user is asked on the window's thread, while this pairing thread waits
                    // for the answer.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Shows args.Pin to the user. A Yes answer sets the flag, and the event is
                        // set after the flag in both cases.
                        _isPINConfirmed = MessageBox.Show(this, "Does this PIN match the one shown on the device?\r\n\r\n" + args.Pin,
                            args.DeviceInformation.Name, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
                        _pinConfirmedEvent.Set();
                    }));
                    // Blocks this thread until the dialog callback sets the event. There is no
                    // timeout, so the pairing stays pending until the user answers.
                    _pinConfirmedEvent.WaitOne();
                    if (_isPINConfirmed)
                    {
                        // Accepting with the displayed PIN confirms the match. A No answer only
                        // completes the deferral.
                        args.Accept(args.Pin);
                    }
                    deferral.Complete();

                    break;

                // These kinds, and any kind not listed, return without Accept or a deferral.
                case DevicePairingKinds.DisplayPin:
                    break;

                case DevicePairingKinds.ConfirmOnly | DevicePairingKinds.DisplayPin:
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Unpair handler. A row whose state is already OperationAlreadyInProgress, for example
        /// during a pairing, returns without doing anything.
        /// </summary>
        private async void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            DeviceItemViewModel bti = btn.Tag as DeviceItemViewModel;

            if (bti.PairingOperationState == DeviceItemViewModel.PairingState.OperationAlreadyInProgress)
            {
                return;
            }
            bti.PairingOperationState = DeviceItemViewModel.PairingState.OperationAlreadyInProgress;
            bti.IsPairButtonEnabled = false;
            bti.IsUnpairButtonEnabled = false;
            bti.PairingStateString = "Removing...";

            // The returned result is not read; the row goes back to Done whatever status it
            // reports.
            await bti.DeviceInfo.Pairing.UnpairAsync();

            _viewModel.HidePairButton();
            bti.UpdatePairingStateMessage();
            bti.PairingOperationState = DeviceItemViewModel.PairingState.Done;
            bti.IsPairButtonEnabled = true;
            bti.IsUnpairButtonEnabled = true;
            // Clearing the selection raises SelectionChanged with no selected item. That handler
            // returns at its index check and leaves all buttons collapsed.
            lvBTDevice.SelectedIndex = -1;
            return;
        }

        private async void lvBTDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null after the selection is cleared, so UpdatePairButton runs only
            // for a real selection.
            var item = (sender as ListView).SelectedItem as DeviceItemViewModel;
            if (item != null)
            {
                _viewModel.UpdatePairButton(item);
            }
            
            // Takes the first child of the ListView's first visual child as its ScrollViewer. The
            // cast throws if the template places another element there.
            var sv = (ScrollViewer)VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(lvBTDevice, 0), 0);
            
            if (lvBTDevice.SelectedIndex == -1)
            {
                return;
            }
            double offset = sv.VerticalOffset;
            // The row's top position, computed from a fixed 56-pixel row height.
            double voffset = lvBTDevice.SelectedIndex * 56;        // ITEM_HEIGHT(56)
            // Scrolls only when the row's top plus 84 reaches the visible bottom, offset plus
            // ActualHeight.
            if (voffset + 84 >= offset + lvBTDevice.ActualHeight)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(30));
                // The offset terms cancel, leaving voffset + 84 - ActualHeight. Example: index 10,
                // ActualHeight 400 and offset 100 give 644 >= 500, so the view scrolls to 244.
                sv.ScrollToVerticalOffset(offset + voffset + 84 - offset - lvBTDevice.ActualHeight);
            }
        }
    }
}

namespace MiviTia.PageViewModel
{
    /// <summary>
    /// Holds the name, status text, icon path, battery image path and colour string that the status
    /// window binds to, all derived from a pen status and a battery level.
    /// </summary>
    class BTMainStatusWindowViewModel :NotificationObject
    {
        private BTMainStatusWindow _page;

        private BTDeviceInfo _deviceInfo;
        private string _batteryLevel;
        /// <summary>
        /// Base pack URI. Image file names appended to it form the icon and battery paths.
        /// </summary>
        private string projectPath = "pack://Application:,,,/SynoRel Pen Manager;component/Resources/";
        private string _penIconImagePath = "pack://Application:,,,/SynoRel Pen Manager;component/Resources/pen_not_paired.png";

        /// <summary>
        /// _penStatus holds the last Paired, Connected or NotExist status applied. _lastStatus
        /// holds the status of the last call of any kind, including Connected_Low_Battery.
        /// </summary>
        private VELVEROPenStatus _penStatus = VELVEROPenStatus.NotExist;
        private VELVEROPenStatus _lastStatus = VELVEROPenStatus.NotExist;
        private string _deviceName = "Galaxy SynoRel Pen";
        /// <summary>
        /// This initializer calls GetText when the view model is created. If the dictionary is not
        /// loaded yet, the text is empty and the getter shows "Unknown".
        /// </summary>
        private string _penStatusConnection = ResDictionary.Instance.GetText("SAS_NOT_PAIRED");
        private string _batteryImagePath = "";
        private string _penStatusColor = "#cb3c3c";

        /// <summary>
        /// Sets itself as the status window's DataContext so the window's bindings read these
        /// properties.
        /// </summary>
        public BTMainStatusWindowViewModel(BTMainStatusWindow page)
        {
            _page = page;
            _page.DataContext = this;
        }

        /// <summary>
        /// Device Name
        /// </summary>
        public string DeviceName
        {
            // A null or empty name reads as "Unknown" rather than blank. The other string getters
            // below follow the same rule.
            get
            {
                //Unknown
                if (string.IsNullOrEmpty(_deviceName))
                {
                    return "Unknown";
                }

                return _deviceName;
            }
            set
            {
                // Assigning the current value raises no change notification.
                if (_deviceName != value)
                {
                    _deviceName = value;
                    NotifyPropertyChanged(() => DeviceName);
                }
            }
        }

        /// <summary>
        /// Pen Status
        /// </summary>
        public string PenStatusConnection
        {
            get
            {
                //Unknown
                if (string.IsNullOrEmpty(_penStatusConnection))
                {
                    // Every read is logged, so each binding refresh writes a log line.
                    VELVEROPenLogger.Logger(string.Format("[PenStatusConnection get]  {0} ", "Unknown"));
                    return "Unknown";
                }
                VELVEROPenLogger.Logger(string.Format("[PenStatusConnection get]  {0} ", _penStatusConnection));
                return _penStatusConnection;
            }
            set
            {
                if (_penStatusConnection != value)
                {
                    _penStatusConnection = value;
                    VELVEROPenLogger.Logger(string.Format("[PenStatusConnection set]  {0} ", _penStatusConnection));
                    NotifyPropertyChanged(() => PenStatusConnection);
                }
            }
        }

        /// <summary>
        /// Pen Battery Level
        /// </summary>
        public string BatteryLevel
        {
            get
            {
                //Unknown
                if (string.IsNullOrEmpty(_batteryLevel))
                {
                    return "Unknown";
                }

                return _batteryLevel;
            }
            set
            {
                if (_batteryLevel != value)
                {
                    _batteryLevel = value;
                    NotifyPropertyChanged(() => BatteryLevel);
                }
            }
        }

        public string BatteryImagePath
        {
            get
            {
                //Unknown
                if (string.IsNullOrEmpty(_batteryImagePath))
                {
                    // A cleared battery image path is handed to the binding as the text "Unknown".
                    return "Unknown";
                }

                return _batteryImagePath;
            }
            set
            {
                if (_batteryImagePath != value)
                {
                    _batteryImagePath = value;
                    NotifyPropertyChanged(() => BatteryImagePath);
                }
            }
        }

        public string PenIconImagePath
        {
            get
            {
                //Unknown
                if (string.IsNullOrEmpty(_penIconImagePath))
                {
                    return "Unknown";
                }
                return _penIconImagePath;
            }
            set
            {
                if (_penIconImagePath != value)
                {
                    _penIconImagePath = value;
                    NotifyPropertyChanged(() => PenIconImagePath);
                }
            }
        }

        public string PenStatusColor
        {
            get
            {
                //Unknown
                if (string.IsNullOrEmpty(_penStatusColor))
                {
                    return "Unknown";
                }
                return _penStatusColor;
            }
            set
            {
                if (_penStatusColor != value)
                {
                    _penStatusColor = value;
                    NotifyPropertyChanged(() => PenStatusColor);
                }
            }
        }

        /// <summary>
        /// Unlike the other constructor, this one takes no window and sets no DataContext. It
        /// copies the name and battery text through the setters, which raise notifications.
        /// </summary>
        public BTMainStatusWindowViewModel(BTDeviceInfo devInfo)
        {
            _deviceInfo = devInfo;
            DeviceName = devInfo.DeviceName;
            BatteryLevel = devInfo.BatteryLevel;
        }

        /// <summary>
        /// Update Device Battery Level
        /// </summary>
        /// <param name="batteryLevel"></param>
        public void UpdateDeviceBatteryLevelInfo(uint batteryLevel)
        {
            BatteryLevel = batteryLevel.ToString();
            VELVEROPenLogger.Logger(String.Format("batteryLevel {0}", batteryLevel));

            // Connected_Low_Battery does not change _penStatus, so later calls still enter this
            // block while the pen stays connected.
            if (_penStatus == VELVEROPenStatus.Connected)
            {
                // batteryLevel is unsigned, so the first test always holds. Levels 0 to 9,
                // including 0, count as low.
                if ((0 <= batteryLevel) && (batteryLevel < 10) )  
                {
                    UpdateDeviceConnectionStatus(VELVEROPenStatus.Connected_Low_Battery);
                }
                else
                {
                    // Returns to Connected only when the last status applied was low battery.
                    // Otherwise the status text is left as it is.
                    if (_lastStatus == VELVEROPenStatus.Connected_Low_Battery)
                    {
                        UpdateDeviceConnectionStatus(VELVEROPenStatus.Connected);
                    }
                }
            }
            
            // Zero clears the battery image and returns before the log line, even though a
            // connected pen was just marked low above.
            if (batteryLevel == 0) //Unknown
            {
                BatteryImagePath = string.Empty;
                return;
            }
            else if ((0 < batteryLevel) && (batteryLevel < 10) )
            {
                BatteryImagePath = projectPath + "battery_0.png";
            }
            else if ((10 <= batteryLevel) && (batteryLevel < 30) )
            {
                BatteryImagePath = projectPath + "battery_1.png";
            }
            else if ((30 <= batteryLevel) && (batteryLevel < 55) )
            {
                BatteryImagePath = projectPath + "battery_2.png";
            }
            else if ((55 <= batteryLevel) && (batteryLevel < 80) )
            {
                BatteryImagePath = projectPath + "battery_3.png";
            }
            else if ((80 <= batteryLevel) && (batteryLevel <= 100) )
            {
                BatteryImagePath = projectPath + "battery_4.png";
            }

            VELVEROPenLogger.Logger(String.Format("BatteryImagePath {0}", this.BatteryImagePath));
        }

        /// <summary>
        /// Update Device Name
        /// </summary>
        /// <param name="deviceName"></param>
        public void UpdateDeviceNameInfo(string deviceName)
        {
            this.DeviceName = deviceName;
        }

        /// <summary>
        /// Update Device Connection Status
        /// </summary>
        /// <param name="penStatus"></param>
        public void UpdateDeviceConnectionStatus(VELVEROPenStatus penStatus)
        {
            // Each known status sets text, icon and colour. NotExist also clears the battery
            // image. Connected_Low_Battery leaves _penStatus unchanged, and any other value
            // updates only _lastStatus.
            if (penStatus == VELVEROPenStatus.Paired)  //Paired
            {
                PenStatusConnection = ResDictionary.Instance.GetText("SAS_PAIRED");
                _penStatus = VELVEROPenStatus.Paired;
                PenIconImagePath = projectPath + "pen_paired.png";
                PenStatusColor = "#ffffff";
            }
            else if (penStatus == VELVEROPenStatus.Connected)
            {
                PenStatusConnection = ResDictionary.Instance.GetText("SAS_CONNECTED");
                PenIconImagePath = projectPath + "pen_connected.png";
                _penStatus = VELVEROPenStatus.Connected;
                PenStatusColor = "#1adf00";
            }
            else if(penStatus == VELVEROPenStatus.NotExist) //NotExist
            {
                PenStatusConnection = ResDictionary.Instance.GetText("SAS_NOT_PAIRED");
                PenIconImagePath = projectPath + "pen_not_paired.png";
                BatteryImagePath = "";
                _penStatus = VELVEROPenStatus.NotExist;
                PenStatusColor = "#cb3c3c";
            }
            else if (penStatus == VELVEROPenStatus.Connected_Low_Battery)
            {
                PenStatusConnection = ResDictionary.Instance.GetText("SAS_LOW_BATTERY");
                PenIconImagePath = projectPath + "pen_low.png";
                PenStatusColor = "#ffd200";
            }

            _lastStatus = penStatus;
        }
    }
}

namespace MiviTia.PageViewModel
{
    /// <summary>
    /// Keeps the device list that the pairing window binds to, ordered with paired devices first,
    /// and decides which row shows a pair or disconnect button.
    /// </summary>
    public class BTPairingWindowViewModel : NotificationObject
    {
        private BTPairingWindow _page;
        public BTPairingWindowViewModel(BTPairingWindow page)
        {
            _page = page;
            _page.DataContext = this;
        }

        private ObservableCollection<DeviceItemViewModel> _deviceItems = new ObservableCollection<DeviceItemViewModel>();
        public ObservableCollection<DeviceItemViewModel> DeviceItems
        {
            get { return _deviceItems; }
            set { _deviceItems = value; }
        }

        /// <summary>
        /// Skips ids already in the list. A new item loads its thumbnail before it is inserted.
        /// </summary>
        public async Task AddDeviceItem(DeviceInformation deviceInfo)
        {
            // Avoid duplication
            bool isDuplicate = false;
            foreach (var item in DeviceItems)
            {
                if (item.DeviceInfo.Id == deviceInfo.Id)
                {
                    isDuplicate = true;
                    break;
                }
            }

            if (!isDuplicate)
            {
                DeviceItemViewModel deviceItem = new DeviceItemViewModel(deviceInfo);
                // Grab thumbnail of Device
                await deviceItem.UpdateThumbnail(this._page);
                if (deviceInfo.Pairing.IsPaired)
                {
                    // Inserts a paired device after the run of paired items at the front. For
                    // [paired, paired, unpaired] the count stops at 2 and the device goes at index
                    // 2.
                    int index = 0;
                    foreach (var item in DeviceItems)
                    {
                        if (!item.DeviceInfo.Pairing.IsPaired)
                        {
                            break;
                        }
                        index++;
                    }
                    DeviceItems.Insert(index, deviceItem);
                }
                else
                {
                    DeviceItems.Add(deviceItem);
                }
            }
        }

        public async Task UpdateDeviceItem(DeviceInformationUpdate deviceInfoUpdate)
        {
            // pairedCount is counted before the item is updated, so it reflects the item's old
            // pairing state.
            int pairedCount = 0, itemIndex = 0;
            foreach (var item in DeviceItems)
            {
                if (item.DeviceInfo.Pairing.IsPaired)
                {
                    pairedCount++;
                }
            }

            // itemIndex is the position of the matching item in the list, counted as the loop walks
            // through it.
            foreach (var item in DeviceItems)
            {
                if (item.DeviceInfo.Id == deviceInfoUpdate.Id)
                {
                    // Found record in set, let's update it.
                    item.UpdateDeviceInfo(deviceInfoUpdate);
                    if (item.DeviceInfo.Pairing.IsPaired)
                    {
                        // if updated item is already within the paired devices, no need to move position
                        if (itemIndex <= pairedCount)
                        {
                            break;
                        }

                        // change the order of updated item
                        DeviceItems.Remove(item);
                        DeviceItems.Insert(pairedCount, item);
                    }
                    else
                    {
                        // Example: for [P, P, P, U], an item at index 1 that became unpaired gives
                        // pairedCount 3 > 1. It is moved to index 2, after the two remaining
                        // paired items.
                        if (pairedCount > itemIndex)
                        {
                            // change the order of updated item
                            DeviceItems.Remove(item);
                            DeviceItems.Insert(pairedCount - 1, item);
                        }
                        // IsClavisDevice is set false whenever the updated item is not paired.
                        item.IsClavisDevice = false;
                    }

                    break;
                }
                itemIndex++;
            }
        }

        public void RemoveDeviceItem(DeviceInformationUpdate deviceInfoUpdate)
        {
            // Find the corresponding DeviceInformation in the collection and remove it
            foreach (var item in DeviceItems)
            {
                if (item.DeviceInfo.Id == deviceInfoUpdate.Id)
                {
                    // Removes the first item with a matching id. The break ends the foreach before
                    // the changed collection is enumerated again.
                    DeviceItems.Remove(item);

                    break;
                }
            }
        }

        /// <summary>
        /// Collapses both buttons on every row, then on the selected row shows Disconnect if it is
        /// paired, Pair if it can pair, and neither otherwise.
        /// </summary>
        public void UpdatePairButton(DeviceItemViewModel selectedItem)
        {
            foreach (var item in DeviceItems)
            {
                item.PairButtonVisibility = Visibility.Collapsed;
                item.DisconnectButtonVisibility = Visibility.Collapsed;
                if (item.DeviceInfo.Id == selectedItem.DeviceInfo.Id)
                {
                    if (selectedItem.DeviceInfo.Pairing.IsPaired)
                    {
                        item.DisconnectButtonVisibility = Visibility.Visible;
                    }
                    else if (selectedItem.DeviceInfo.Pairing.CanPair)
                    {
                        item.PairButtonVisibility = Visibility.Visible;
                    }
                }
            }
        }
        /// <summary>
        /// Collapses both buttons on every row, whatever the current selection.
        /// </summary>
        public void HidePairButton()
        {
            foreach (var item in DeviceItems)
            {
                item.PairButtonVisibility = Visibility.Collapsed;
                item.DisconnectButtonVisibility = Visibility.Collapsed;
            }
        }
    }
}


namespace MiviTia.SCommon
{
    /// <summary>
    /// Holds the key-to-text table for the UI language. A single instance is created on first
    /// access, and the setter lets another instance replace it.
    /// </summary>
    public class ResDictionary
    {
        private static ResDictionary _instance;

        public static ResDictionary Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new ResDictionary();
                return _instance;
            }
            set { _instance = value; }
        }

        private Dictionary<string, string> _list;

        public Dictionary<string, string> List
        {
            get
            {
                if (_list == null)
                    _list = new Dictionary<string, string>();
                return _list;
            }
            set { _list = value; }
        }

        /// <summary>
        /// Culture names for which a language file is looked up.
        /// </summary>
        private List<string> _listLanguageSupport = new List<string>() { "az-Latn-AZ", "da-DK", "de-DE", "en-GB", "en-US", "es-ES", "es-MX", "fa-IR", "fi-FI", "fr-CA", "fr-FR", "he-IL", "id-ID", "it-IT", "ja-JP", "kk-KZ", "ko-KR", "ms-MY", "nb-NO", "nl-NL", "pl-PL", "pt-BR", "pt-PT", "ru-RU", "sv-SE", "tr-TR", "uk-UA", "uz-Latn-UZ", "zh-CN", "zh-HK", "zh-TW" };

        public bool CheckLanguageSupport(string culture)
        {
            foreach (var item in _listLanguageSupport)
            {
                // string.Compare here is case-sensitive, so "en-us" does not match "en-US" and
                // falls back to en-GB.
                if (string.Compare(culture, item) == 0)
                    return true;
            }
            return false;
        }

        public void SetResDictionary(string culture)
        {
            VELVEROPenLogger.Logger("Language:  " + culture);
            if (!CheckLanguageSupport(culture))
                culture = "en-GB";
            //Read Language file 
            try
            {
                // For de-DE the path is the base directory followed by
                // Language\de-DE\ResContainer.de-DE.xml.
                var pathFileLanguage = AppDomain.CurrentDomain.BaseDirectory + @"Language\" + culture + @"\ResContainer." + culture + ".xml";
                VELVEROPenLogger.Logger("Direction file:  " + pathFileLanguage);
                // XmlToDict returns null for a missing or unreadable file. The foreach then
                // throws, the catch below logs it, and List stays unchanged.
                var listWord = XmlToDict(pathFileLanguage);
                foreach (KeyValuePair<string, string> pairWord in listWord)
                {
                    // Add throws when a key is already present, for example on a second call. The
                    // exception is caught, and the words added before it stay in List.
                    List.Add(pairWord.Key, pairWord.Value);
                }
            }
            catch (Exception ex)
            {
                VELVEROPenLogger.Logger("Exception:  " + ex.Message);
            }

        }

        public static Dictionary<string, string> XmlToDict(string path)
        {
            XmlDocument xDoc = new XmlDocument();
            // With no resolver, external resources such as DTDs are not fetched while the file is
            // loaded.
            xDoc.XmlResolver = null;
            if (!File.Exists(path))
            {
                VELVEROPenLogger.Logger("File not exist! ");
                return null;
            }
            // The file is copied into memory so its handle is closed before parsing.
            MemoryStream memoryStream = new MemoryStream();
            try
            {
                using (Stream s = File.OpenRead(path))
                {
                    s.CopyTo(memoryStream);
                }
            }
            catch (Exception ex)
            {
                VELVEROPenLogger.Logger("Can not get Memory stream! " + ex.Message);
                return null;
            }

            memoryStream.Position = 0;
            // Load is outside the try, so malformed XML throws to the caller. In SetResDictionary
            // that exception is caught and logged.
            xDoc.Load(memoryStream);

            // Reads each WORD element under root, which needs both KEY and VALUE attributes; a
            // missing attribute throws. When a key repeats, its first occurrence is kept.
            XmlNodeList listWord = xDoc.SelectNodes("root/WORD");
            Dictionary<string, string> dictWord = new Dictionary<string, string>();
            foreach (XmlNode node in listWord)
            {
                string key = node.Attributes["KEY"].Value;
                string value = node.Attributes["VALUE"].Value;
                if (!dictWord.ContainsKey(key))
                    dictWord.Add(key, value);
            }

            return dictWord;
        }

        public string GetText(string key)
        {
            VELVEROPenLogger.Logger("Key for get value from dictionary: " + key);
            // A null or empty key, or a key missing from the table, yields an empty string rather
            // than null.
            if (string.IsNullOrEmpty(key))
                return "";
            string value = "";
            try
            {
                if (!List.TryGetValue(key, out value))
                {
                    VELVEROPenLogger.Logger("Try get value from dictionary FAILED!");
                    return "";
                }

            }
            catch (Exception e)
            {
                VELVEROPenLogger.Logger("Exception: " + e.Message);
            }

            return value;
        }
    }
}
