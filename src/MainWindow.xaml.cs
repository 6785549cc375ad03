/*
 * Runs a hidden WPF window that owns a Windows Forms tray icon showing a Bluetooth pen's
 * connection and battery state, plus a popup status window opened from that icon. Pen events from
 * the VELVEROPenService singleton (GATT service enabled, battery level changed, connection
 * updated) and a System event-log watcher feed handlers. Those handlers compute a VELVEROPenStatus
 * into _penStatus, copy it into Settings.Instance.ConnectionState and pass it to
 * UpdateConnectionStatusTrayIconAsync. That method redraws only when the status differs from
 * _lastStatus or _updateFirstTime forces it, and picks a blinking icon pair from _lastStatus and
 * _saveLastStatus. Start-up runs from the constructor: service watcher, subscriptions, an
 * unawaited device scan, language resources, then tray icon creation and a status refresh once per
 * Windows logon.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Controls;
using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using MiviTia.Helper;
using MiviTia.Page;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Ink;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using Windows.UI.StartScreen;
using System.Diagnostics;
using MiviTia.SCommon;
using System.Threading;
using MiviTia.Model;
using System.Windows.Interop;
using IOPath = System.IO.Path;
using System.Globalization;

namespace MiviTia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>


    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created in InitTrayIconAsync; later icon changes, balloons and blinks all write to it,
        /// so the handlers that touch it rely on start-up having created it.
        /// </summary>
        private NotifyIcon trayIcon;
        private BTMainStatusWindow _btMainStatusWindow;
        /// <summary>
        /// Status most recently computed by the connection and battery handlers; it is what
        /// InitTrayIconAsync and UpdatePenStatusForFirstTime hand to the tray-icon update.
        /// </summary>
        private VELVEROPenStatus _penStatus = VELVEROPenStatus.NotExist;

        /// <summary>
        /// Status last drawn by UpdateConnectionStatusTrayIconAsync, compared with each new status
        /// to skip repeats and to choose the blink pair.
        /// </summary>
        private VELVEROPenStatus _lastStatus = VELVEROPenStatus.NotExist;
        /// <summary>
        /// The status drawn before _lastStatus; it only affects the icon choice in the
        /// Connected_Low_Battery branch, where it picks which icon the blink starts from.
        /// </summary>
        private VELVEROPenStatus _saveLastStatus = VELVEROPenStatus.NotExist;

        //Init _isBlinking state is false
        bool _isBlinking = false;

        string projectPath = "pack://Application:,,,/MiviTia;component/Resources/";

        /// <summary>
        /// Registry key in the current-user hive holding the stored language, the TestMode flag and
        /// the last-run timestamp; it is read and written through Registry.GetValue and SetValue
        /// with full key paths.
        /// </summary>
        string registryPath = @"HKEY_CURRENT_USER\SOFTWARE\Quavilor\SynoRel Pen Manager";
        private SemaphoreSlim _semaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Watcher on the Windows System event log, created in MainWindow_Loaded and disposed in
        /// DataWindow_Closing.
        /// </summary>
        private EventLog _eventLogPower = null;

        /// <summary>
        /// Set once a low reading has been handled, so repeated low battery events in one low spell
        /// don't redraw the icon again; a reading outside 1 to 9 clears it.
        /// </summary>
        private bool _isLowUpdated = false;
        /// <summary>
        /// One-shot flag: when true, the next UpdateConnectionStatusTrayIconAsync call redraws even
        /// if the status equals _lastStatus, then clears it.
        /// </summary>
        private bool _updateFirstTime = false;

        /// <summary>
        /// Loop condition for BlinkingIcon; set just before each blink and cleared after ten frames
        /// or at the start of the next icon update.
        /// </summary>
        private bool _keepAliveBlinkingIcon = false;

        /// <summary>
        /// The order matters: the service and its handlers are wired before the first scan, and the
        /// tray icon is built before that scan's awaits resume.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // The window is only a host for the tray icon and its handlers, so it is kept hidden
            // from the start.
            this.Visibility = Visibility.Hidden;
            _penStatus = VELVEROPenStatus.NotExist;
            _isBlinking = false;
            _isLowUpdated = false;
            _updateFirstTime = false;

            // Shared settings start at NotExist, so the status window and tray click see no pen
            // until a scan or an event says otherwise.
            Model.Settings.Instance.ConnectionState = VELVEROPenStatus.NotExist;

            VELVEROPenService.Instance.StartBTPenServiceWatcher();

            // Both events are raised by the service: GATT enablement re-runs the device scan, and
            // battery changes drive the low-battery icon logic.
            VELVEROPenService.Instance.PenGattServiceEnabled += Instance_PenGattServiceEnabled;
            VELVEROPenService.Instance.PenBatteryLevelChanged += Instance_PenBatteryLevelChanged;

            // This is not awaited. Its awaits resume on this window's thread only after the
            // constructor has returned, so the tray icon that MainWindow_Loaded creates below
            // exists by then.
            InitBTPenConnection().ConfigureAwait(true);

            SetLanguageDictionary();

            // The window stays hidden, so it is never shown and its Loaded event never fires: the
            // start-up work runs from here instead.
            MainWindow_Loaded(this, null);
        }

        /// <summary>
        /// SynoRel Pen Manager main windows
        /// Windows Message handlers and initial setting
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The tray icon is built first because every status handler below writes to trayIcon.
            await InitTrayIconAsync();
            // The battery-icon click in the status window shows the pen's model and software
            // revision in a balloon.
            if (BTMainStatusWindow.Instance != null)
            {
                BTMainStatusWindow.Instance.MouseClickBatteryIcon += Instance_MouseClickBatteryIcon;
            }

            try
            {
                // Subscribing to the System log lets OnEntryWritten_EventLogPower react to the
                // standby and resume entries; a failure here is only logged and start-up
                // continues.
                _eventLogPower = new EventLog { Log = "System" };
                _eventLogPower.EntryWritten += OnEntryWritten_EventLogPower;
                // Listen for entries being written to the log.
                _eventLogPower.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                VELVEROPenLogger.Logger("Register eventlog failed! " + ex.ToString());
            }

            // Runs after the tray icon exists because it may force a redraw of it.
            await UpdatePenStatusForFirstTime();
        }

        /// <summary>
        /// Loads UI text resources for the current UI culture and records that culture name in the
        /// registry; it returns true once the culture has been read and logged.
        /// </summary>
        private bool SetLanguageDictionary()
        {
            bool resDict = false;
            try
            {
                CultureInfo ci = CultureInfo.CurrentUICulture;
                VELVEROPenLogger.Logger("Current UI Language: " + ci.Name);
                // resDict becomes true before the resource load, so the stored-language fallback
                // below runs only when reading or logging the culture throws; an exception inside
                // SetResDictionary leaves it true.
                resDict = true;
                ResDictionary.Instance.SetResDictionary(ci.Name);

                // 250224 : setting register language type
                try
                {
                    // The write happens only when the stored name differs; for example, a stored
                    // en-US with a current culture of ko-KR is replaced by ko-KR, which gives the
                    // fallback the most recent culture.
                    if (ci.Name != (string)Microsoft.Win32.Registry.GetValue(registryPath, "Language", ""))
                    {
                        Microsoft.Win32.Registry.SetValue(registryPath, "Language", ci.Name);
                    }
                }
                catch (Exception ex)
                {
                    VELVEROPenLogger.Logger("Exception: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                VELVEROPenLogger.Logger("Exception SetLanguageDictionary: " + ex.Message);
            }

            // 241206: Fixed language issue on first boot after installation on OS with Korean Region set.
            // - However, this issue is still partially occurring with some other languages.
            if (!resDict)
            {
                // 241206: to fix issue, use language setting by last time...
                ResDictionary.Instance.SetResDictionary((string)Microsoft.Win32.Registry.GetValue(registryPath, "Language", ""));
            }

            return resDict;
        }

        /// <summary>
        /// Called by the EventLog watcher for every new System log entry, on a thread other than
        /// the window's; only two instance ids are acted on, and all others fall through the switch
        /// with no effect.
        /// </summary>
        public void OnEntryWritten_EventLogPower(object s, EntryWrittenEventArgs e)
        {
            switch (e.Entry.InstanceId)
            {
                case 506L:
                    VELVEROPenLogger.Logger("[BTMainW]System standy!");
                    break;
                case 507L:
                    VELVEROPenLogger.Logger("[BTMainW]System resume!");
                    // WPF windows can only be touched on their own thread, so the work is
                    // marshalled with Dispatcher.Invoke, which blocks the log thread until it
                    // finishes.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (BTMainStatusWindow.Instance != null)
                        {
                            VELVEROPenLogger.Logger("[BTMainW]BTMainStatusWindow show!");
                            // Places the status window's top-left corner at the work area's width
                            // and height, the far bottom-right corner, before the activate, show
                            // and hide sequence.
                            BTMainStatusWindow.Instance.Top = SystemParameters.WorkArea.Height;
                            BTMainStatusWindow.Instance.Left = SystemParameters.WorkArea.Width;
                            VELVEROPenLogger.Logger("[BTMainW]BTMainStatusWindow set top+left!");

                            BTMainStatusWindow.Instance.Activate();
                            VELVEROPenLogger.Logger("[BTMainW]BTMainStatusWindow set activate!");

                            BTMainStatusWindow.Instance.Show();
                            VELVEROPenLogger.Logger("[BTMainW]BTMainStatusWindow hide!");

                            BTMainStatusWindow.Instance.Hide();
                        }
                        else
                        {
                            VELVEROPenLogger.Logger("[BTMainW]BTMainStatusWindow null!");
                        }
                    }
                    ));
                    break;

            }
        }
        /// <summary>
        /// Handles battery events from the service. Only while the pen is Connected or
        /// Connected_Low_Battery does it switch between the low and normal icons; in test mode it
        /// shows the level in a balloon whatever the status.
        /// </summary>
        private void Instance_PenBatteryLevelChanged(UInt32 batteryLevel)
        {
            VELVEROPenLogger.Logger("[BTMainW] Instance_PenBatteryLevelChanged +");
            VELVEROPenLogger.Logger(batteryLevel.ToString());

            // LOW_BATTERY; a pen that connected while low has _penStatus Connected_Low_Battery
            if (_penStatus == VELVEROPenStatus.Connected || _penStatus == VELVEROPenStatus.Connected_Low_Battery)
            {
                //Max value is 100
                if (batteryLevel > 0 && batteryLevel < 10)
                {
                    // Low means 1 to 9: a level of 7 enters here, while 0 and 10 go to the else
                    // branch. Only the first low reading is acted on, and later ones return here
                    // until a non-low reading clears the flag.
                    if (_isLowUpdated)
                    {
                        VELVEROPenLogger.Logger("__jdoe call UpdateConnectionStatusTrayIcon _isLowUpdated");
                        return;
                    }

                    // The low state is recorded through Settings.BatteryLow and, via the icon
                    // update, in _lastStatus; _penStatus is left as it is.
                    _isLowUpdated = true;
                    VELVEROPenLogger.Logger("[BTMainW] Instance_PenBatteryLevelChanged Connected_Low_Battery!");

                    Settings.Instance.BatteryLow = true;
                    VELVEROPenLogger.Logger("__jdoe call UpdateConnectionStatusTrayIcon");
                    // The task isn't awaited, but the update has no awaits of its own, so it still
                    // runs to completion, including any two-second blink, before this handler
                    // continues.
                    UpdateConnectionStatusTrayIconAsync(VELVEROPenStatus.Connected_Low_Battery).ConfigureAwait(true);
                }
                else
                {
                    // Any non-low reading, including 0, rearms the low check.
                    _isLowUpdated = false;
                    // The status returns to Connected only if the last drawn status was low. For
                    // example, levels 8 then 45: the 8 draws the low icon and the 45 sets
                    // Connected here. The update then blinks from low to connected, or keeps the
                    // low icon if the service's BatteryLevel still reads below 10.
                    if (_lastStatus == VELVEROPenStatus.Connected_Low_Battery)
                    {
                        VELVEROPenLogger.Logger("[BTMainW] Instance_PenBatteryLevelChanged Connected!");

                        Settings.Instance.BatteryLow = false;
                        _penStatus = VELVEROPenStatus.Connected;
                        VELVEROPenLogger.Logger("__jdoe call UpdateConnectionStatusTrayIcon");
                        UpdateConnectionStatusTrayIconAsync(_penStatus).ConfigureAwait(true);
                    }

                }
            }

            // GetRegistryValue reads a DWORD; a value of 1 turns on a level balloon such as
            // "Battery Level : 45%" with a 1000 ms timeout.
            if (GetRegistryValue("TestMode") == 1)
            {
                trayIcon.BalloonTipTitle = "Pen";
                trayIcon.BalloonTipText
                   = string.Format("Battery Level : {0}%", batteryLevel);
                trayIcon.ShowBalloonTip(1000);
            }
            VELVEROPenLogger.Logger("[BTMainW] Instance_PenBatteryLevelChanged -");
         }

        /// <summary>
        /// GATT service initialization
        /// </summary>
        /// <param name="isEnabled"></param>
        private async void Instance_PenGattServiceEnabled(bool isEnabled)
        {
            //Update connection state & tray icon state
            await InitBTPenConnection();
        }

        /// <summary>
        /// Finds paired devices that expose the GATT Battery service. For the first whose name
        /// contains the pen's name substring, it initialises the service, subscribes to connection
        /// updates and reports the current connection state; a later call finds the container id
        /// already set and skips that device.
        /// </summary>
        private async Task InitBTPenConnection()
        {
            try
            {
                VELVEROPenLogger.Logger("[BTMainW] StartBTPenWatcher - In");
                // The ContainerId property is requested so the device's container can be looked up
                // below for its Connected flag.
                var devices = await DeviceInformation.FindAllAsync(GattDeviceService.GetDeviceSelectorFromUuid(GattServiceUuids.Battery), new[] { "System.Devices.ContainerId" });
                if (devices.Count > 0)
                {
                    foreach (DeviceInformation deviceInformation in devices)
                    {
                        // Matching is a case-sensitive substring test on the device name.
                        if (deviceInformation.Name.IndexOf("Galaxy SynoRel Pen") != -1)
                        {
                            // Once a container id is stored, every matching device is skipped,
                            // including the connection query below, so this method only reports
                            // state on the call that performs the initialisation.
                            if (!string.IsNullOrEmpty(VELVEROPenService.Instance.deviceContainerId))
                            {
                                VELVEROPenLogger.Logger("[BTMainW] StartBTPenWatcher - deviceId: " + VELVEROPenService.Instance.deviceContainerId);
                                continue;
                            }
                            else
                            {
                                await VELVEROPenService.Instance.InitializeServiceAsync(deviceInformation);
                                // Removed first, since a GATT-enabled event may run this while the
                                // constructor's call is still awaiting.
                                VELVEROPenService.Instance.DeviceConnectionUpdated -= OnDeviceConnectionUpdated;
                                VELVEROPenService.Instance.DeviceConnectionUpdated += OnDeviceConnectionUpdated;
                                // Storing the id here is what makes later calls take the skip
                                // branch above.
                                VELVEROPenService.Instance.SetDeviceContainerId(deviceInformation);
                                VELVEROPenLogger.Logger("[BTMainW] StartBTPenWatcher - device Count > 0");
                            }

                            try
                            {
                                // Looks up the device container by its id and asks for its
                                // Connected property.
                                var device = await Windows.Devices.Enumeration.Pnp.PnpObject.CreateFromIdAsync(Windows.Devices.Enumeration.Pnp.PnpObjectType.DeviceContainer, deviceInformation.Properties["System.Devices.ContainerId"].ToString(), new[] { "System.Devices.Connected" });
                                bool value;

                                // If the property doesn't parse as a boolean, nothing is reported
                                // and the status stays as it was.
                                if (bool.TryParse(device.Properties["System.Devices.Connected"].ToString(), out value))
                                {
                                    VELVEROPenLogger.Logger("[BTMainW] call - OnDeviceConnectionUpdated");

                                    OnDeviceConnectionUpdated(value);
                                }
                            }
                            catch (Exception err)
                            {
                                VELVEROPenLogger.Logger("[BTMainW]  StartBTPenWatcher - Exception occurred");
                                VELVEROPenLogger.Logger(err.Message);
                            }
                        }
                    }
                }
                VELVEROPenLogger.Logger("[BTMainW] StartBTPenWatcher - Out");
            }
            catch (Exception e)
            {
                VELVEROPenLogger.Logger("[StartBTPenWatcher] Exception" + e.Message);
            }
        }

        /// <summary>
        /// Turns a connection change into a status. Connected becomes Connected or
        /// Connected_Low_Battery after a battery refresh; disconnected becomes Paired if a matching
        /// device is still enumerated, otherwise NotExist with a full state reset.
        /// </summary>
        private async void OnDeviceConnectionUpdated(bool isConnected)
        {
            VELVEROPenLogger.Logger(string.Format("[BTMainW] OnDeviceConnectionUpdated - isConnected : {0}", isConnected.ToString()));
            if (isConnected)
            {
                _penStatus = VELVEROPenStatus.Connected;
                // Settings gets Connected before the battery check, so ConnectionState stays
                // Connected even when the icon below goes low; TrayIcon_Click accounts for this by
                // checking the level itself.
                Settings.Instance.ConnectionState = _penStatus;

                await VELVEROPenService.Instance.UpdateBatteryLevel();
                VELVEROPenLogger.Logger("__jdoe call UpdateConnectionStatusTrayIcon");
                // Same 1 to 9 low range as the battery handler: a level of 5 gives
                // Connected_Low_Battery, while 0 stays Connected.
                if (VELVEROPenService.Instance.BatteryLevel < 10 && VELVEROPenService.Instance.BatteryLevel > 0)
                {
                    _penStatus = VELVEROPenStatus.Connected_Low_Battery;
                }

                await UpdateConnectionStatusTrayIconAsync(_penStatus);
                VELVEROPenLogger.Logger(string.Format("[BTMainW] OnDeviceConnectionUpdated _penStatus - {0}", _penStatus.ToString()));
            }
            else
            {
                // Re-enumerates to tell a paired but disconnected pen from one that is gone.
                var devices = await DeviceInformation.FindAllAsync(GattDeviceService.GetDeviceSelectorFromUuid(GattServiceUuids.Battery), new[] { "System.Devices.ContainerId" });
                if (devices.Count > 0)
                {
                    // Devices are checked in enumeration order. Each non-matching device before
                    // the pen sets NotExist and redraws (repeats are skipped by the icon update),
                    // then the first match sets Paired and stops. With devices [other, pen] the
                    // icon goes to not paired, then paired; with only non-matching devices the
                    // result is NotExist without the reset below.
                    foreach (DeviceInformation deviceInformation in devices)
                    {
                        if (deviceInformation.Name.IndexOf("Galaxy SynoRel Pen") != -1)
                        {
                            _penStatus = VELVEROPenStatus.Paired;
                            Settings.Instance.ConnectionState = _penStatus;
                            await UpdateConnectionStatusTrayIconAsync(_penStatus);
                            VELVEROPenLogger.Logger("__jdoe call UpdateConnectionStatusTrayIcon");
                            VELVEROPenLogger.Logger("[BTMainW] OnDeviceConnectionUpdated _penStatus - VELVEROPenStatus.Paired");
                            break;
                        }
                        else
                        {
                            _penStatus = VELVEROPenStatus.NotExist;
                            VELVEROPenLogger.Logger("__jdoe call UpdateConnectionStatusTrayIcon");
                            Settings.Instance.ConnectionState = _penStatus;
                            await UpdateConnectionStatusTrayIconAsync(_penStatus);
                            VELVEROPenLogger.Logger("[BTMainW] OnDeviceConnectionUpdated _penStatus - VELVEROPenStatus.NotExist");
                        }
                    }
                }
                else
                {
                    _penStatus = VELVEROPenStatus.NotExist;
                    Settings.Instance.ConnectionState = _penStatus;
                    VELVEROPenLogger.Logger("__jdoe call UpdateConnectionStatusTrayIcon");
                    await UpdateConnectionStatusTrayIconAsync(_penStatus);
                    // Arms a forced redraw for the next update; ResetState below sets it again and
                    // also resets _lastStatus to NotExist.
                    _updateFirstTime = true;

                    VELVEROPenLogger.Logger("[BTMainW] _jdoe call reset state when pen disconnected");
                    ResetState();

                    VELVEROPenLogger.Logger("[BTMainW] OnDeviceConnectionUpdated _penStatus - VELVEROPenStatus.NotExist");
                }
            }
        }

        /// <summary>
        /// Returns all three status fields to NotExist, clears the blink and low flags, and arms a
        /// forced redraw, so the next icon update draws regardless of what was shown before.
        /// </summary>
        private void ResetState()
        {
            _updateFirstTime = true;
            _penStatus = VELVEROPenStatus.NotExist;
            _lastStatus = _penStatus;
            _saveLastStatus = _penStatus;

            //Init _isBlinking state is false
            _isBlinking = false;
            _isLowUpdated = false;
        }

        /// <summary>
        /// Recomputes _penStatus and Settings.ConnectionState from a fresh scan without touching
        /// the icon; UpdatePenStatusForFirstTime draws the result afterwards. Unlike
        /// InitBTPenConnection, it initialises the service on every call and doesn't subscribe to
        /// connection updates.
        /// </summary>
        private async Task UpdateConnectionStatus()
        {
            try
            {
                VELVEROPenLogger.Logger("[BTMainW] UpdateConnectionStatus - In");
                var devices = await DeviceInformation.FindAllAsync(GattDeviceService.GetDeviceSelectorFromUuid(GattServiceUuids.Battery), new[] { "System.Devices.ContainerId" });
                if (devices.Count > 0)
                {
                    foreach (DeviceInformation deviceInformation in devices)
                    {
                        if (deviceInformation.Name.IndexOf("Galaxy SynoRel Pen") != -1)
                        {
                            await VELVEROPenService.Instance.InitializeServiceAsync(deviceInformation);
                            var device = await Windows.Devices.Enumeration.Pnp.PnpObject.CreateFromIdAsync(Windows.Devices.Enumeration.Pnp.PnpObjectType.DeviceContainer, deviceInformation.Properties["System.Devices.ContainerId"].ToString(), new[] { "System.Devices.Connected" });
                            bool value;

                            // The parse result is not checked; if parsing fails, value stays false
                            // and the pen is taken as Paired.
                            bool.TryParse(device.Properties["System.Devices.Connected"].ToString(), out value);

                            // In OnDeviceConnectionUpdated, Pen status is still not update by value
                            // so need to set it.
                            VELVEROPenLogger.Logger("[BTMainW] UpdateConnectionStatus - UpdateStatus");
                            if (value)
                            {
                                _penStatus = VELVEROPenStatus.Connected;
                                // Uses the service's BatteryLevel as it stands after
                                // initialisation: 1 to 9 gives Connected_Low_Battery, 0 gives
                                // NotExist, and anything else keeps Connected.
                                if (VELVEROPenService.Instance.BatteryLevel < 10 && VELVEROPenService.Instance.BatteryLevel > 0)
                                {
                                    _penStatus = VELVEROPenStatus.Connected_Low_Battery;
                                    VELVEROPenLogger.Logger("[BTMainW] _penStatus - VELVEROPenStatus.Connected_Low_Battery");
                                }
                                else if (VELVEROPenService.Instance.BatteryLevel == 0)
                                {
                                    _penStatus = VELVEROPenStatus.NotExist;
                                    VELVEROPenLogger.Logger(string.Format("[BTMainW] _penStatus - VELVEROPenStatus.NotExist {0}", VELVEROPenService.Instance.BatteryLevel));
                                }
                                else
                                {
                                    VELVEROPenLogger.Logger(string.Format("[BTMainW] _penStatus - VELVEROPenStatus.Connected {0}", VELVEROPenService.Instance.BatteryLevel));
                                }

                                Settings.Instance.ConnectionState = _penStatus;
                            }
                            else
                            {
                                _penStatus = VELVEROPenStatus.Paired;
                                Settings.Instance.ConnectionState = _penStatus;
                                VELVEROPenLogger.Logger("[BTMainW] _penStatus - VELVEROPenStatus.Paired");
                            }
                            // Only the first matching device is examined; NotExist set by
                            // non-matching devices before it is overwritten by the match.
                            break;
                        }
                        else
                        {
                            _penStatus = VELVEROPenStatus.NotExist;
                            Settings.Instance.ConnectionState = _penStatus;
                            VELVEROPenLogger.Logger("[BTMainW] _penStatus - VELVEROPenStatus.NotExist");
                        }
                    }
                }
                else
                {
                    _penStatus = VELVEROPenStatus.NotExist;
                    Settings.Instance.ConnectionState = _penStatus;
                    VELVEROPenLogger.Logger("[BTMainW] _penStatus - VELVEROPenStatus.NotExist");
                }
            }
            catch (Exception err)
            {
                // A failure part-way through leaves _penStatus and ConnectionState at whatever the
                // loop last assigned.
                VELVEROPenLogger.Logger("[BTMainW] UpdateConnectionStatus - Exception is occurred!!!");
                VELVEROPenLogger.Logger(err.Message);
            }

            VELVEROPenLogger.Logger("[BTMainW] UpdateConnectionStatus - Out");
        }

        /// <summary>
        /// Creates the tray icon, draws the current status and adds a one-item context menu, and
        /// only then makes the icon visible and hooks clicks.
        /// </summary>
        private async Task InitTrayIconAsync()
        {
            //Set tray icon
            trayIcon = new NotifyIcon
            {
                Text = "SynoRel Pen Manager",
            };

            //Update tray icon state; forced, so that a NotExist status still sets an icon
            VELVEROPenLogger.Logger("__jdoe call UpdateConnectionStatusTrayIcon");
            // At start-up _penStatus and _lastStatus are both NotExist, so without this flag the
            // update would return without setting any icon.
            _updateFirstTime = true;
            await UpdateConnectionStatusTrayIconAsync(_penStatus);

            trayIcon.ContextMenuStrip = new ContextMenuStrip();
            // The label comes from the resources SetLanguageDictionary loaded earlier in the
            // constructor; each click on the item creates and shows a new pairing window.
            trayIcon.ContextMenuStrip.Items.Add(ResDictionary.Instance.GetText("SAS_BTN_BLUETOOTH_SETTINGS"), null, (s, e) => new BTPairingWindow().Show());

            trayIcon.Visible = true;
            trayIcon.Click += TrayIcon_Click;

        }

        /// <summary>
        /// Opens the status popup on a left click, unless an icon blink is in progress or the popup
        /// already has focus, and fills it with the current battery level and status.
        /// </summary>
        private void TrayIcon_Click(object sender, EventArgs e)
        {
            VELVEROPenLogger.Logger("[BTMainW] TrayIcon_Click (+)");

            // A right-click opens the context menu, not the popup.
            if (e is System.Windows.Forms.MouseEventArgs mouseEvent && mouseEvent.Button == MouseButtons.Right)
            {
                return;
            }

            if (_semaphore.CurrentCount <= 0)
            {
                VELVEROPenLogger.Logger("[BTMainW] waiting!!!!!");
                return;
            }

            Task.Run(() => _semaphore.WaitAsync());

            try
            {
                if (_isBlinking)
                {
                    VELVEROPenLogger.Logger("[BTMainW] _is Blinking");
                    return;
                }
                if (BTMainStatusWindow.Instance.IsActive)
                {
                    return;
                }

                VELVEROPenLogger.Logger("[BTMainW] TrayIcon_Click call UpdateBatteryLevel");
                // Started but not awaited, so the level used below is whatever BatteryLevel holds
                // when this line returns.
                VELVEROPenService.Instance.UpdateBatteryLevel().ConfigureAwait(true);

                // Anchors the popup to the bottom-right of the work area; for example, a 1920×1040
                // work area and a 360×200 window give Left 1560 and Top 840.
                BTMainStatusWindow.Instance.Top = SystemParameters.WorkArea.Height - BTMainStatusWindow.Instance.Height;
                BTMainStatusWindow.Instance.Left = SystemParameters.WorkArea.Width - BTMainStatusWindow.Instance.Width;
                BTMainStatusWindow.Instance.UpdateBatteryLevelStatus(VELVEROPenService.Instance.BatteryLevel);
                // Settings can hold Connected while the level is low (see
                // OnDeviceConnectionUpdated), so the low state is derived here. Level 1 to 9 shows
                // Connected_Low_Battery; Connected with level 0 leaves PenStatus as it was set
                // before.
                if (Settings.Instance.ConnectionState == VELVEROPenStatus.Connected && VELVEROPenService.Instance.BatteryLevel < 10)
                {
                    if (VELVEROPenService.Instance.BatteryLevel > 0)
                    {
                        BTMainStatusWindow.Instance.PenStatus = VELVEROPenStatus.Connected_Low_Battery;
                    }
                }
                else
                {
                    BTMainStatusWindow.Instance.PenStatus = Settings.Instance.ConnectionState;
                }

                VELVEROPenLogger.Logger(string.Format("Settings.Instance.ConnectionState {0}", Settings.Instance.ConnectionState));

                // Topmost and Activate bring the popup above other windows, and the IsActive check
                // above stops a second click from repeating this while it has focus.
                BTMainStatusWindow.Instance.Topmost = true;
                BTMainStatusWindow.Instance.Activate();
                BTMainStatusWindow.Instance.Show();
            }
            catch (Exception ex)
            {
                VELVEROPenLogger.Logger("[BTMainW] TrayIcon_Click exception: " + ex.ToString());
            }
            finally
            {
                _semaphore.Release();
            }

            VELVEROPenLogger.Logger("[BTMainW] TrayIcon_Click (-)");
        }

        /// <summary>
        /// Maps a new status to a tray icon and to the status window's PenStatus, blinking between
        /// the previous and new icons on several transitions into Connected or
        /// Connected_Low_Battery. It contains no await, so it runs synchronously to the end, blink
        /// included, before its task completes.
        /// </summary>
        private async Task UpdateConnectionStatusTrayIconAsync(VELVEROPenStatus penStatus)
        {

            VELVEROPenLogger.Logger("[BTMainW] KeepAliveBlinkingIcon: " + _keepAliveBlinkingIcon.ToString());
            VELVEROPenLogger.Logger("[BTMainW] Last Status: " + _lastStatus.ToString());
            // A repeated status is ignored unless _updateFirstTime is set, which forces one redraw
            // and is then cleared. The status shown blinking depends on _lastStatus, so both are
            // read before the switch and written only at the end.
            if (penStatus == _lastStatus && !_updateFirstTime)
            {
                VELVEROPenLogger.Logger("[BTMainW] _jdoe New penStatus same as current status return");
                return;
            }

            if (_updateFirstTime)
            {
                _updateFirstTime = false;
            }

            // Clears any earlier blink request so the flag only reflects the blink chosen below.
            if (_keepAliveBlinkingIcon == true)
            {
                _keepAliveBlinkingIcon = false;
            }

            switch (penStatus)
            {
                case VELVEROPenStatus.Connected:
                    VELVEROPenLogger.Logger("[BTMainW] UpdateConnectionStatusTrayIcon - Connected");
                    System.Drawing.Icon[] iconConnect = null;
                    // In each pair the first icon stands for what was shown before and the second
                    // for the new state; after ten frames the blink ends on the second.
                    switch (_lastStatus)
                    {
                        case VELVEROPenStatus.Paired:
                            _keepAliveBlinkingIcon = true;
                            iconConnect = new System.Drawing.Icon[] { Properties.Resources.pen_paired_ico, Properties.Resources.pen_connected_ico };

                            BlinkingIcon(iconConnect);
                            break;
                        case VELVEROPenStatus.NotExist:
                            _keepAliveBlinkingIcon = true;
                            iconConnect = new System.Drawing.Icon[] { Properties.Resources.pen_not_paired_ico, Properties.Resources.pen_connected_ico };
                            BlinkingIcon(iconConnect);
                            break;
                        case VELVEROPenStatus.Connected_Low_Battery:
                            //Keep low battery, need check real battery value
                            if (VELVEROPenService.Instance.BatteryLevel < 10)
                            {
                                VELVEROPenLogger.Logger("[BTMainW] UpdateConnectionStatusTrayIcon -  Connected_Low_Battery ");
                                trayIcon.Icon = Properties.Resources.pen_low_ico;
                                BTMainStatusWindow.Instance.PenStatus = VELVEROPenStatus.Connected_Low_Battery;
                                Settings.Instance.BatteryLow = true;
                            }
                            else
                            {
                                VELVEROPenLogger.Logger("[BTMainW] UpdateConnectionStatusTrayIcon -  Connected_Low_Battery ");
                                // The battery has recovered, so the icon blinks from low to
                                // connected and ends on the connected icon.
                                _keepAliveBlinkingIcon = true;
                                iconConnect = new System.Drawing.Icon[] { Properties.Resources.pen_low_ico, Properties.Resources.pen_connected_ico };
                                BlinkingIcon(iconConnect);
                            }
                            break;
                        default:
                            // Any other previous status, such as a forced redraw of Connected over
                            // Connected. A level below 10, 0 included, blinks from low to
                            // connected and marks the window low; otherwise the connected icon is
                            // set directly.
                            if (VELVEROPenService.Instance.BatteryLevel < 10)
                            {
                                VELVEROPenLogger.Logger("[BTMainW] UpdateConnectionStatusTrayIcon -  Connected_Low_Battery ");
                                _keepAliveBlinkingIcon = true;
                                iconConnect = new System.Drawing.Icon[] { Properties.Resources.pen_low_ico, Properties.Resources.pen_connected_ico };
                                BTMainStatusWindow.Instance.PenStatus = VELVEROPenStatus.Connected_Low_Battery;
                                BlinkingIcon(iconConnect);
                            }
                            else
                            {
                                trayIcon.Icon = Properties.Resources.pen_connected_ico;
                                BTMainStatusWindow.Instance.PenStatus = VELVEROPenStatus.Connected;
                            }
                            break;
                    }
                    break;
                case VELVEROPenStatus.NotExist:
                    // NotExist and Paired are set directly and never blinked.
                    trayIcon.Icon = Properties.Resources.pen_not_paired_ico;
                    BTMainStatusWindow.Instance.PenStatus = VELVEROPenStatus.NotExist;
                    VELVEROPenLogger.Logger("[BTMainW] UpdateConnectionStatusTrayIcon - NotExist");
                    break;
                case VELVEROPenStatus.Paired:
                    trayIcon.Icon = Properties.Resources.pen_paired_ico;
                    BTMainStatusWindow.Instance.PenStatus = VELVEROPenStatus.Paired;
                    VELVEROPenLogger.Logger("[BTMainW] UpdateConnectionStatusTrayIcon - Paired");
                    break;
                case VELVEROPenStatus.Connected_Low_Battery:
                    VELVEROPenLogger.Logger("[BTMainW] UpdateConnectionStatusTrayIcon -  Connected_Low_Battery ");
                    VELVEROPenLogger.Logger(string.Format("[BTMainW] UpdateConnectionStatusTrayIcon -  _saveLastStatus {0} ", _saveLastStatus));
                    // The blink pair goes from the older status (_saveLastStatus) to the low icon.
                    // When the older status is Connected, the icon blinks only if the previous
                    // status was NotExist. Otherwise the low icon is set at once.
                    switch (_saveLastStatus)
                    {
                        // Example: statuses NotExist, Paired, then Connected_Low_Battery. At the
                        // low call _lastStatus is Paired and _saveLastStatus is NotExist, so the
                        // NotExist case below blinks from not paired to low.
                        case VELVEROPenStatus.Paired:
                            _keepAliveBlinkingIcon = true;
                            System.Drawing.Icon[] iconConnectLow = new System.Drawing.Icon[] { Properties.Resources.pen_paired_ico, Properties.Resources.pen_low_ico };
                            BlinkingIcon(iconConnectLow);
                            break;
                        case VELVEROPenStatus.NotExist:
                            _keepAliveBlinkingIcon = true;
                            iconConnectLow = new System.Drawing.Icon[] { Properties.Resources.pen_not_paired_ico, Properties.Resources.pen_low_ico };
                            BlinkingIcon(iconConnectLow);
                            break;
                        case VELVEROPenStatus.Connected:
                            // Example: statuses Connected, NotExist, then low. _saveLastStatus is
                            // Connected and _lastStatus is NotExist, so the icon blinks from not
                            // paired to low.
                            if (_lastStatus == VELVEROPenStatus.NotExist)
                            {
                                _keepAliveBlinkingIcon = true;
                                iconConnectLow = new System.Drawing.Icon[] { Properties.Resources.pen_not_paired_ico, Properties.Resources.pen_low_ico };
                                BlinkingIcon(iconConnectLow);
                            }
                            else
                            {
                                trayIcon.Icon = Properties.Resources.pen_low_ico;
                            }
                            break;
                        default:
                            trayIcon.Icon = Properties.Resources.pen_low_ico;
                            break;
                    }

                    // The window shows low whichever icon path was taken above.
                    BTMainStatusWindow.Instance.PenStatus = VELVEROPenStatus.Connected_Low_Battery;

                    break;
            }

            // Shifting the history here, after the switch, keeps both fields at their old values
            // for every branch above.
            _saveLastStatus = _lastStatus;
            _lastStatus = penStatus;
        }

        private void Item_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {

        }

        /// <summary>
        /// Hides and disposes the tray icon so it leaves the notification area, disposes the
        /// event-log watcher, then ends the application.
        /// </summary>
        private void DataWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _btMainStatusWindow = null;
            if (trayIcon != null)
            {
                trayIcon.Visible = false;
                trayIcon.Dispose();
            }
            if (_eventLogPower != null)
            {
                try
                {
                    _eventLogPower.Dispose();
                }
                catch (Exception ex)
                {
                    VELVEROPenLogger.Logger("[BTMainW] EventLogPower has exception:  " + ex.ToString());
                }
            }
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Alternates the tray icon between the two given icons every 200 ms while
        /// _keepAliveBlinkingIcon stays true, ten frames in all, taking about two seconds on the
        /// calling thread. TrayIcon_Click returns early while _isBlinking is set.
        /// </summary>
        public void BlinkingIcon(System.Drawing.Icon[] blinkIcon)
        {
            //Max blink count
            int index = 0;

            _isBlinking = true;

            VELVEROPenLogger.Logger("[BTMainW] BlinkingIcon start!");

            while (_keepAliveBlinkingIcon)
            {
                VELVEROPenLogger.Logger("[BTMainW] BlinkingIcon  " + index.ToString());
                // index % 2 shows the first icon on frames 0, 2, 4, 6 and 8 and the second on
                // frames 1, 3, 5, 7 and 9, so the last frame shown is the second icon.
                trayIcon.Icon = blinkIcon[index % 2];
                VELVEROPenLogger.Logger(string.Format("[BTMainW] BlinkingIcon  {0}", trayIcon.Icon.ToString()));
                index++;
                // The flag is cleared after the tenth frame, but the 200 ms sleep still runs once
                // more before the loop ends.
                if (index >= 10)
                {
                    VELVEROPenLogger.Logger("[BTMainW] BlinkingIcon stop!");
                    _keepAliveBlinkingIcon = false;
                }

                Thread.Sleep(200);
            }
            _isBlinking = false;
        }

        /// <summary>
        /// Reads a named DWORD under registryPath; an absent value name gives the default 0.
        /// </summary>
        private int GetRegistryValue(string valueName)
        {
            return (int)Microsoft.Win32.Registry.GetValue(registryPath, valueName, 0);
        }

        /// <summary>
        /// Scans the System log from newest to oldest and returns the tick count of the first entry
        /// whose source matches the Winlogon source name; returns 0 when none is found or reading
        /// fails.
        /// </summary>
        private long GetTimeWindowLogonFromEventLog()
        {
            long lTimeWindowLogon = 0;
            try
            {
                using EventLog myLog = new EventLog { Log = "System" };
                for (int i = myLog.Entries.Count - 1; i >= 0; i--)
                {
                    // Both names are upper-cased first, so the comparison ignores case.
                    if (String.Compare(myLog.Entries[i].Source.ToUpper(), "microsoft-windows-winlogon".ToUpper()) == 0)
                    {
                        VELVEROPenLogger.Logger("[BTMainW] Get logon time from EventLog:  " + myLog.Entries[i].TimeGenerated.Ticks.ToString());
                        return myLog.Entries[i].TimeGenerated.Ticks;
                    }
                }
            }
            catch (Exception ex)
            {
                VELVEROPenLogger.Logger("[BTMainW] Get logon time from EventLog has exception:  " + ex.ToString());
            }

            return lTimeWindowLogon;
        }

        /// <summary>
        /// Reads the timestamp saved by SetTimeMiviTiaRun as a string of DateTime ticks; a missing
        /// or unparsable value gives 0.
        /// </summary>
        private long GetTimeMiviTiaRun()
        {
            long lTimeTPPM = 0;
            try
            {
                long.TryParse((string)Microsoft.Win32.Registry.GetValue(registryPath, "TimeMiviTiaRun", "0"), out lTimeTPPM);
                VELVEROPenLogger.Logger("[BTMainW] GetTimeMiviTiaRun from regedit:  " + lTimeTPPM.ToString());
            }
            catch (Exception ex)
            {
                VELVEROPenLogger.Logger("[BTMainW] GetTimeMiviTiaRun from regedit has exception:  " + ex.ToString());
            }

            return lTimeTPPM;
        }

        /// <summary>
        /// Stored as a string value, which is the form GetTimeMiviTiaRun casts and parses.
        /// </summary>
        private void SetTimeMiviTiaRun(long value)
        {
            try
            {
                Microsoft.Win32.Registry.SetValue(registryPath, "TimeMiviTiaRun", value.ToString(), RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                VELVEROPenLogger.Logger("[BTMainW] SetTimeMiviTiaRun to regedit has exception:  " + ex.ToString());
            }
        }

        /// <summary>
        /// Refreshes the status once per Windows logon by comparing the stored run time with the
        /// newest Winlogon entry's time. A stored 0 with a logon entry found gives a refresh, and a
        /// stored time after that entry skips it. No entry found (0) also skips, since 0 &lt; 0 is
        /// false.
        /// </summary>
        private async Task UpdatePenStatusForFirstTime()
        {
            // tppm timestamp earlier than windows logon timestamp, tppm run 1st time
            if (GetTimeMiviTiaRun() < GetTimeWindowLogonFromEventLog())
            {
                VELVEROPenLogger.Logger("[BTMainW] UpdatePenStatusForFirstTime!");
                Thread.Sleep(3000);
                // Storing the time before the scan means a later start in the same logon session
                // skips this block even if the scan fails.
                SetTimeMiviTiaRun(DateTime.Now.Ticks);
                VELVEROPenLogger.Logger("[BTMainW] call UpdateConnectionStatus");
                await UpdateConnectionStatus();
                // Forces the redraw because the scan may leave _penStatus equal to _lastStatus.
                _updateFirstTime = true;
                VELVEROPenLogger.Logger("[BTMainW] Call Update tray icon");
                await UpdateConnectionStatusTrayIconAsync(_penStatus);
            }
        }

        /// <summary>
        /// Raised by the status window's battery icon; shows the model number and software revision
        /// from the service in a balloon with a 1000 ms timeout.
        /// </summary>
        private void Instance_MouseClickBatteryIcon(bool raiseEvent)
        {
            VELVEROPenLogger.Logger("[BTMainW] Instance_MouseClickBatteryIcon!");

            trayIcon.BalloonTipTitle = "Pen";
            trayIcon.BalloonTipText = VELVEROPenService.Instance.ModelNumberString + " " + VELVEROPenService.Instance.SoftwareRevisionString;
            trayIcon.ShowBalloonTip(1000);

            VELVEROPenLogger.Logger("[BTMainW] (-) Instance_MouseClickBatteryIcon!");
        }
        /// <summary>
        /// After the base closing logic runs, returns the status fields and flags to their start
        /// values.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            ResetState();
            _isLowUpdated = false;
            VELVEROPenLogger.Logger("[BTMainW] _______________________________________________________________ OnClosing");
        }
    }
}
