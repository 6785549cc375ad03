/*
 * Shows a Bluetooth pen's connection state, device name and battery level, using WPF together with
 * Windows Runtime device enumeration. Construction subscribes to the pen service's GATT-enabled
 * and battery-changed events. It then scans devices that expose the Battery GATT service for a
 * name containing a fixed pen string, initializes the service for the matching container and
 * pushes the status to the view model. Later connection changes arrive through
 * OnDeviceConnectionUpdated, which re-scans on disconnect to choose between Paired and NotExist.
 * Ten battery-icon presses within a four-second window run a device-information query that a
 * one-slot semaphore keeps from overlapping.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using MiviTia.PageViewModel;

using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Microsoft.Win32;

using MiviTia.SCommon;

using MiviTia.Helper;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using System.Runtime.InteropServices.WindowsRuntime;

using Windows.Storage.Streams;
using Windows.Devices.Enumeration.Pnp;

namespace MiviTia.Page
{
    /// <summary>
    /// BTMainStatusWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class BTMainStatusWindow : Window
    {
        /// <summary>
        /// Receives every status, name and battery update; it is constructed with this window, so
        /// it must exist before any update method runs.
        /// </summary>
        private BTMainStatusWindowViewModel _viewModel;
        /// <summary>
        /// Backing field for Instance; the constructor never assigns it, so a window created with
        /// new is separate from the one Instance returns.
        /// </summary>
        private static BTMainStatusWindow _instance;

        /// <summary>
        /// Methods in this class write the field directly and then call the view model themselves,
        /// instead of going through the PenStatus setter.
        /// </summary>
        private VELVEROPenStatus _penStatus = VELVEROPenStatus.NotExist;
        public VELVEROPenStatus PenStatus
        {
            get { return _penStatus; }
            set 
            {
                _penStatus = value;
                _viewModel.UpdateDeviceConnectionStatus(_penStatus);
            }
        }

        /// <summary>
        /// Raised with true only after a ten-press burst on the battery icon and a
        /// GetDeviceInformation call that did not throw.
        /// </summary>
        public event MouseClickBatteryIconHandler MouseClickBatteryIcon;

        /// <summary>
        /// Lazily creates the window on the first get while the field is null; the setter lets
        /// callers replace it or clear it so the next get builds a new one.
        /// </summary>
        public static BTMainStatusWindow Instance
        {
            get 
            {
                if (_instance == null)
                {
                    _instance = new BTMainStatusWindow();
                }
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }

        /// <summary>
        /// Measures the window in which battery-icon presses are counted; its interval and Tick
        /// handler are attached only in the Loaded handler.
        /// </summary>
        private DispatcherTimer _dispatcherTimer = new DispatcherTimer();

        // 베어리 Icon Mouse Down Semaphore
        private SemaphoreSlim _semaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Number of presses counted in the current window; reset on each tick, on each completed
        /// burst and when a burst is dropped.
        /// </summary>
        private int _mouseLeftClick = 0;
        /// <summary>
        /// Ensures only the first press of a window starts the timer, so later presses do not
        /// restart it.
        /// </summary>
        private bool _isTimerStart = false;

        public BTMainStatusWindow()
        {
            // The view model is created after InitializeComponent and before the service calls
            // below, because those calls update it.
            InitializeComponent();

            _viewModel = new BTMainStatusWindowViewModel(this);

            // 설정 Text 초기화
            setting.Content = ResDictionary.Instance.GetText("SAS_BTN_BLUETOOTH_SETTINGS").ToUpper();
            copyRight.Content = ResDictionary.Instance.GetText("SAS_TITLE_DESCRIPTION");

            VELVEROPenService.Instance.PenGattServiceEnabled += Instance_PenGattServiceEnabled;
            VELVEROPenService.Instance.PenBatteryLevelChanged += Instance_PenBatteryLevelChanged;

            // InitBTPenConnection returns a Task that is not awaited, so the constructor continues
            // while the device scan runs.
            InitBTPenConnection();
            VELVEROPenService.Instance.UpdateBatteryLevel();
            // A level of 0 is not shown, so the view keeps its previous battery display until a
            // positive reading arrives.
            if (VELVEROPenService.Instance.BatteryLevel > 0)
            {
                _viewModel.UpdateDeviceBatteryLevelInfo(VELVEROPenService.Instance.BatteryLevel);
            }

            this.Loaded += BTMainStatusWindow_Loaded;
            this.Unloaded += BTMainStatusWindow_Unloaded;
        }

        /// <summary>
        /// Unlike the battery event handler, this passes any level through, including 0.
        /// </summary>
        public void UpdateBatteryLevelStatus(uint batlevel)
        {
            _viewModel.UpdateDeviceBatteryLevelInfo(batlevel);
        }

        /// <summary>
        /// Re-applies the service's battery level in case it changed between construction and
        /// loading, then configures the press-counting timer.
        /// </summary>
        private async void BTMainStatusWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (VELVEROPenService.Instance.BatteryLevel > 0)
            {
                _viewModel.UpdateDeviceBatteryLevelInfo(VELVEROPenService.Instance.BatteryLevel);
            }

            _dispatcherTimer.Tick += DispatcherTimer_Tick;
            // A burst of ten presses must happen within four seconds of the first press; otherwise
            // the tick clears the count.
            _dispatcherTimer.Interval = new TimeSpan(0, 0, 4);
        }

        /// <summary>
        /// Runs the full scan and initialization again whatever the value of isEnabled.
        /// </summary>
        private async void Instance_PenGattServiceEnabled(bool isEnabled)
        {
            await InitBTPenConnection();
        }

        private async Task UpdateConnectionStatus()
        {
            VELVEROPenLogger.Logger("[BTMainStatus] UpdateConnectionStatus - In");

            try
            {
                var devices = await DeviceInformation.FindAllAsync(GattDeviceService.GetDeviceSelectorFromUuid(GattServiceUuids.Battery),
                                                                    new[] { "System.Devices.ContainerId" });

                if (devices.Count > 0)
                {
                    foreach (DeviceInformation deviceInfo in devices)
                    {
                        if (deviceInfo.Name.IndexOf("Galaxy SynoRel Pen") != -1)
                        {
                            var pnpObject = await PnpObject.CreateFromIdAsync(Windows.Devices.Enumeration.Pnp.PnpObjectType.DeviceContainer,
                                                                        deviceInfo.Properties["System.Devices.ContainerId"].ToString(),
                                                                        new[] { "System.Devices.Connected" });

                            var isConnected = false;

                            Boolean.TryParse(pnpObject.Properties["System.Devices.Connected"].ToString(), out isConnected);

                            VELVEROPenLogger.Logger("[BTMainStatus] UpdateConnectionStatus - upateStatus");
                            if (isConnected)
                            {
                                _penStatus = VELVEROPenStatus.Connected;
                                VELVEROPenLogger.Logger("[BTMainStatus] UpdateConnectionStatus _penStatus - VELVEROPenStatus.Connected");
                            }
                            else
                            {
                                _penStatus = VELVEROPenStatus.Paired;
                                VELVEROPenLogger.Logger("[BTMainStatus] UpdateConnectionStatus _penStatus - VELVEROPenStatus.Paired");
                            }

                            _viewModel.UpdateDeviceNameInfo(deviceInfo.Name);

                            break;
                        }
                        else
                        {
                            _penStatus = VELVEROPenStatus.NotExist;
                            VELVEROPenLogger.Logger("[BTMainStatus] UpdateConnectionStatus _penStatus - VELVEROPenStatus.NotExist");
                        }
                    }
                }
                else
                {
                    _penStatus = VELVEROPenStatus.NotExist;
                    VELVEROPenLogger.Logger("[BTMainStatus] UpdateConnectionStatus _penStatus - VELVEROPenStatus.NotExist");
                }

                _viewModel.UpdateDeviceConnectionStatus(_penStatus);
            }
            catch (Exception e)
            {
                VELVEROPenLogger.Logger("[BTMainStatus] UpdateConnectionStatus - Exception is occurred!!!");
                VELVEROPenLogger.Logger(e.Message);
            }

            VELVEROPenLogger.Logger("[BTMainStatus] UpdateConnectionStatus - Out");
        }

        private void BTMainStatusWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            // After unloading, both handlers are detached, so reloading this window does not run
            // the Loaded setup again.
            this.Loaded -= BTMainStatusWindow_Loaded;
            this.Unloaded -= BTMainStatusWindow_Unloaded;
        }

        /// <summary>
        /// Finds devices exposing the Battery GATT service and requests their ContainerId. For each
        /// device whose name contains the pen string, it initializes the service only when the
        /// service's stored container id matches. It then reads the container's Connected property
        /// and routes the result through OnDeviceConnectionUpdated.
        /// </summary>
        private async Task InitBTPenConnection()
        {
            VELVEROPenLogger.Logger("[BTMainStatus] InitBTPenConnection StartBTPenWatcher - In");

            var devices = await DeviceInformation.FindAllAsync(GattDeviceService.GetDeviceSelectorFromUuid(GattServiceUuids.Battery),
                                                                new[] { "System.Devices.ContainerId" });

            if (devices.Count > 0)
            {
                foreach (DeviceInformation deviceInfo in devices)
                {
                    if (deviceInfo.Name.IndexOf("Galaxy SynoRel Pen") != -1)
                    {
                        // This runs every time a matching pen is found, including on each
                        // PenGattServiceEnabled event, so the handler is removed first and stays
                        // subscribed once.
                        VELVEROPenService.Instance.DeviceConnectionUpdated -= OnDeviceConnectionUpdated;
                        VELVEROPenService.Instance.DeviceConnectionUpdated += OnDeviceConnectionUpdated;

                        VELVEROPenLogger.Logger("[BTMainStatus] StartBTPenWatcher - deviceId: {" + deviceInfo.Properties["System.Devices.ContainerId"] + "}");
                        VELVEROPenLogger.Logger("[BTMainStatus] StartBTPenWatcher - deviceContainerId: " + VELVEROPenService.Instance.deviceContainerId);

                        // The ContainerId property is wrapped in braces before the comparison, so
                        // a container id X matches only when the service holds the string "{X}".
                        if (VELVEROPenService.Instance.deviceContainerId == "{" + deviceInfo.Properties["System.Devices.ContainerId"] + "}")
                        {
                            try
                            {
                                bool isConnected;

                                // The watcher is started and the service initialized before the
                                // Connected property is read, so the status pushed below reflects
                                // the initialized service.
                                VELVEROPenService.Instance.StartDeviceConnectionWatcherFirst();
                                await VELVEROPenService.Instance.InitializeServiceAsync(deviceInfo);

                                var pnpObject = await PnpObject.CreateFromIdAsync(Windows.Devices.Enumeration.Pnp.PnpObjectType.DeviceContainer,
                                                                            deviceInfo.Properties["System.Devices.ContainerId"].ToString(),
                                                                            new[] { "System.Devices.Connected" });

                                VELVEROPenLogger.Logger("[BTMainStatus] InitBTPenConnection Update");

                                // If Connected does not parse as a boolean, neither the status nor
                                // the name is updated; exceptions are only logged, so the previous
                                // status stays.
                                if (Boolean.TryParse(pnpObject.Properties["System.Devices.Connected"].ToString(), out isConnected))
                                {
                                    VELVEROPenLogger.Logger("[BTMainStatus] InitBTPenConnection call OnDeviceConnectionUpdated");
                                    OnDeviceConnectionUpdated(isConnected);
                                    _viewModel.UpdateDeviceNameInfo(deviceInfo.Name);
                                }
                            }
                            catch(Exception e)
                            {
                                VELVEROPenLogger.Logger("[BTMainStatus] InitBTPenConnection StartBTPenWatcher - Exception occurred");
                                VELVEROPenLogger.Logger(e.Message);
                            }
                        }
                    }
                }
            }

            VELVEROPenLogger.Logger("[BTMainStatus] StartBTPenWatcher - Out");
        }

        /// <summary>
        /// Called both from the service's connection event and directly from InitBTPenConnection.
        /// When connected, it sets Connected and then refreshes the battery. When disconnected, it
        /// re-scans to tell whether the pen is still paired or gone.
        /// </summary>
        private async void OnDeviceConnectionUpdated(bool isConnected)
        {
            VELVEROPenLogger.Logger(string.Format("[BTMainStatus] OnDeviceConnectionUpdated - isConnected : {0}", isConnected.ToString()));

            if (isConnected)
            {
                _penStatus = VELVEROPenStatus.Connected;
                _viewModel.UpdateDeviceConnectionStatus(_penStatus);

                VELVEROPenLogger.Logger("[BTMainStatus] OnDeviceConnectionUpdated_penStatus - VELVEROPenStatus.Connedted");

                // The battery refresh runs only after the Connected status has already been pushed
                // to the view model.
                await VELVEROPenService.Instance.UpdateBatteryLevel();
            }
            else
            {
                var devices = await DeviceInformation.FindAllAsync(GattDeviceService.GetDeviceSelectorFromUuid(GattServiceUuids.Battery),
                                                                    new[] { "System.Devices.ContainerId" });

                if (devices.Count > 0)
                {
                    foreach (DeviceInformation deviceInfo in devices)
                    {
                        // The first device whose name matches sets Paired and ends the loop. Each
                        // non-matching device met before it pushes NotExist, so if no name
                        // matches, NotExist is the final status.
                        if (deviceInfo.Name.IndexOf("Galaxy SynoRel Pen") != -1)
                        {
                            _penStatus = VELVEROPenStatus.Paired;
                            VELVEROPenLogger.Logger("[BTMainStatus] OnDeviceConnectionUpdated _penStatus - VELVEROPenStatus.Paired");

                            _viewModel.UpdateDeviceConnectionStatus(_penStatus);

                            break;
                        }
                        else
                        {
                            _penStatus = VELVEROPenStatus.NotExist;
                            _viewModel.UpdateDeviceConnectionStatus(_penStatus);

                            VELVEROPenLogger.Logger("[BTMainStatus] OnDeviceConnectionUpdated _penStatus - VELVEROPenStatus.NotExist");

                        }

                    }
                }
                else
                {
                    // No device exposes the Battery service, so the pen is reported as NotExist.
                    _penStatus = VELVEROPenStatus.NotExist;
                    _viewModel.UpdateDeviceConnectionStatus(_penStatus);
                    VELVEROPenLogger.Logger("[BTMainStatus] OnDeviceConnectionUpdated _penStatus - VELVEROPenStatus.NotExist");
                }
            }
        }

        private void Instance_PenBatteryLevelChanged(uint batteryLevel)
        {
            VELVEROPenLogger.Logger("[BTMainStatus] Instance_PenBatteryLevelChanged batteryLevel: ****************************: " + batteryLevel.ToString());

            // The check reads the service's stored level, not the argument. The new value is shown
            // only while the service holds a level above 0.
            if (VELVEROPenService.Instance.BatteryLevel > 0)
            {
                _viewModel.UpdateDeviceBatteryLevelInfo(batteryLevel);
            }
        }

        private void DataWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing this window ends the whole application rather than just hiding the window.
            System.Windows.Application.Current.Shutdown();
        }

        private void App_Activated(object sender, EventArgs e)
        {
        }

        private void App_Deactivated(object sender, EventArgs e)
        {
            // Goes through Instance, so it hides the shared window and creates one first if the
            // field has been cleared.
            Instance.Hide();
        }

        private async void Button_Setting_Click(object sender, RoutedEventArgs e)
        {
            // Opens the Windows Bluetooth settings page through its ms-settings URI.
            await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:bluetooth"));
        }

        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Ends the current press window: presses counted so far are discarded, and the next
            // press starts a new window.
            _mouseLeftClick = 0;
            _isTimerStart = false;
            _dispatcherTimer.Stop();
        }

        /// <summary>
        /// Counts every MouseDown on the icon, whatever the button. For example, ten presses within
        /// four seconds of the first run the query, while nine presses followed by a tick reset the
        /// count to 0.
        /// </summary>
        private async void BatteryIcon_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!_isTimerStart)
            {
                _isTimerStart = true;
                _dispatcherTimer.Start();
            }

            _mouseLeftClick++;

            if (_mouseLeftClick >= 10) 
            {

                // A count of 0 means a query is still running, so this burst is dropped and
                // counting restarts.
                if (_semaphore.CurrentCount <= 0) // 기존에 Lock이 걸려 있을 경우 더 이상 처리하지 않음
                {
                    _mouseLeftClick = 0;
                    return;
                }

                // The semaphore is released once GetDeviceInformation has completed or thrown.
                await _semaphore.WaitAsync();

                // The count and timer are reset before the query starts, so presses made while it
                // runs form a new burst.
                _mouseLeftClick = 0;

                _isTimerStart = false;
                _dispatcherTimer.Stop();

                try
                {
                    await VELVEROPenService.Instance.GetDeviceInformation();

                    if (MouseClickBatteryIcon != null)
                    {
                        MouseClickBatteryIcon(true);
                    }
                }
                catch (Exception ex)
                {
                    VELVEROPenLogger.Logger("[BTMainStatus] BatteryIcon_MouseDown - Exception is occurred!!!");
                    VELVEROPenLogger.Logger(ex.Message);
                }
                finally
                {
                    // Releasing the semaphore in finally frees the slot even when
                    // GetDeviceInformation throws, so later bursts are not blocked for good.
                    _semaphore.Release();
                }
            }
        }
    }
}
