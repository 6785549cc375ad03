/*
 * Tracks one Bluetooth LE pen's battery level and connection state for the whole process through a
 * single lazily created instance. A device watcher keeps a list of battery-service interfaces and
 * signals when one becomes enabled. InitializeServiceAsync, given a DeviceInformation, binds the
 * pen's container id and opens the GATT service. It then subscribes to battery notifications,
 * reads the current level and starts a PnP watcher on device containers. That watcher's handlers
 * share a one-slot semaphore; they rebind the service when the pen reconnects and tear it down
 * when it disconnects or is removed. deviceContainerId is the shared key: the container that binds
 * first is the only one acted on until it is removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

using System.Collections.ObjectModel;
using Windows.UI.Core;
using Windows.Security.Cryptography;
using Windows.Devices.Enumeration.Pnp;
using Windows.Devices.Radios;
using System.Threading;

namespace MiviTia.Helper
{
    public sealed partial class VELVEROPenService
    {
        /// <summary>
        /// Index into the list returned for the battery level UUID; 0 picks the first
        /// characteristic when the service exposes more than one.
        /// </summary>
        private const int CHARACTERISTIC_INDEX = 0;
        private const GattClientCharacteristicConfigurationDescriptorValue CHARACTERISTIC_NOTIFICATION_TYPE = GattClientCharacteristicConfigurationDescriptorValue.Notify;

        /// <summary>
        /// Raised with the pen's new connected state by the connection watcher, and with false when
        /// the bound container is removed while no battery service entries are listed.
        /// </summary>
        public event DeviceConnectionUpdatedHandler DeviceConnectionUpdated;
        /// <summary>
        /// Raised with true when a listed battery service turns enabled, and by the Removed handler
        /// with the first listed entry's enabled state.
        /// </summary>
        public event PenGattServiceEnabledHandler PenGattServiceEnabled;
        /// <summary>
        /// Raised with the level byte after a successful read or a notification; BatteryLevel
        /// already holds the same value when it fires.
        /// </summary>
        public event PenBatteryLevelChangedHandler PenBatteryLevelChanged;

        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode builds the instance once, on the first
        /// access to Instance, even when threads race; with the constructor private this is the
        /// only instance.
        /// </summary>
        private static readonly Lazy<VELVEROPenService> lazy = new Lazy<VELVEROPenService>(() => new VELVEROPenService());
        public static VELVEROPenService Instance { get { return lazy.Value; } }

        private bool _isPenConnected = false;
        /// <summary>
        /// The setter logs only on a real change, so repeated writes of the same value leave no log
        /// entry.
        /// </summary>
        public bool IsPenConnected
        {
            get { return _isPenConnected; }
            set
            {
                if (value != _isPenConnected)
                {
                    _isPenConnected = value;
                    MiviTia.SCommon.VELVEROPenLogger.Logger(string.Format("IsPenConnected {0}", _isPenConnected));
                }
            }
        }

        /// <summary>
        /// True from the moment a GATT service is opened until DeInitializeService runs; while it
        /// is set, InitializeServiceAsync returns at once.
        /// </summary>
        public bool IsServiceInitialized { get; set; }

        /*
          Service : Specifies Service Structure
           BatteryLevel (GattCharacteristic)
            Value: byte
            Style: Notify
        */
        private GattCharacteristic battCharacteristic = null;
        private DeviceWatcher btPenGattServiceWatcher = null;
        private PnpObjectWatcher gattConnectionWatcher = null;

        /// <summary>
        /// Braced container id of the bound pen; ContainerId abc is stored as {abc}. Null means no
        /// pen is bound, and the next device offered binds. The watcher handlers compare it
        /// directly with PnP container ids.
        /// </summary>
        public string deviceContainerId = null;
        public string ModelNumberString;
        public string SoftwareRevisionString;
        /// <summary>
        /// Last battery level read, 0 to 255 because it comes from one byte; 0 until the first
        /// read.
        /// </summary>
        public uint BatteryLevel;
        private bool _started;
        /// <summary>
        /// Set while InitializeServiceAsync is awaiting, so a second call arriving meanwhile
        /// returns instead of opening a second service.
        /// </summary>
        private bool _initing;
        private bool _isWatched;
        /// <summary>
        /// GATT service opened by InitializeServiceAsync; it is owned here, disposed in
        /// DeInitializeService, and null whenever no pen is bound.
        /// </summary>
        private GattDeviceService service;

        public bool Started { get => _started; set => _started = value; }

        /// <summary>
        /// Battery-service interfaces currently reported by the device watcher: Added appends,
        /// Removed deletes by id, Updated refreshes an entry in place.
        /// </summary>
        public Collection<DeviceInformation> velveRoPenBatteryServices = new Collection<DeviceInformation>();
        /// <summary>
        /// One slot, so the connection watcher's Updated and Removed handlers run one at a time
        /// even though they await inside.
        /// </summary>
        private SemaphoreSlim _semaphore = new SemaphoreSlim(1);
        public GattDeviceService Service
        {
            get { return service; }
        }

        /// <summary>
        /// Private, so instances come only from Instance; all flags start false and no watcher runs
        /// until a start method is called.
        /// </summary>
        private VELVEROPenService()
        {
            IsServiceInitialized = false;
            IsPenConnected = false;
            Started = false;
            _initing = false;
            _isWatched = false;
        }

        public void StartBTPenServiceWatcher()
        {
            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (+)StartBTPenServiceWatcher");
            if (_isWatched == true)
            {
                MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (-)StartBTPenServiceWatcher _isWatched");
                return;
            }
            // The selector matches device interfaces by class GUID; the handlers are attached
            // before Start so the first Added events reach them.
            btPenGattServiceWatcher = DeviceInformation.CreateWatcher(
               "System.Devices.InterfaceClassGuid:=\"{0000180F-0000-1000-8000-00805F9B34Fb}\"");

            btPenGattServiceWatcher.Added += btPenGattServiceWatcher_Added;
            btPenGattServiceWatcher.Updated += btPenGattServiceWatcher_Updated;
            btPenGattServiceWatcher.Removed += btPenGattServiceWatcher_Removed;
            btPenGattServiceWatcher.Start();
            // Started only records that the device watcher was launched.
            Started = true;
            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (-)StartBTPenServiceWatcher");
        }

        private void btPenGattServiceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (+)btPenGattServiceWatcher_Updated");

            foreach (DeviceInformation device in velveRoPenBatteryServices)
            {
                MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] btPenGattServiceWatcher_Updated");
                // Only the listed entry with the same id is updated; updates for ids not in the
                // list are ignored.
                if (device.Id == args.Id)
                {
                    bool currentEnable = device.IsEnabled;

                    device.Update(args);

                    // Fires only on a false-to-true change of IsEnabled, so updates that keep it
                    // enabled, or disable it, raise nothing.
                    if (currentEnable != device.IsEnabled && device.IsEnabled && PenGattServiceEnabled != null)
                    {
                        MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService]btPenGattServiceWatcher_Updated call PenGattServiceEnabled");
                        PenGattServiceEnabled(device.IsEnabled);

                    }
                    break;
                }
            }

            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (-)btPenGattServiceWatcher_Updated");
        }

        private void btPenGattServiceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (+)btPenGattServiceWatcher_Removed");

            foreach (DeviceInformation device in velveRoPenBatteryServices)
            {
                if (device.Id == args.Id)
                {
                    // The break right after Remove ends the loop before the enumerator moves on
                    // over the changed collection.
                    velveRoPenBatteryServices.Remove(device);
                    break;
                }
            }

            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (-)btPenGattServiceWatcher_Removed");
        }

        private void btPenGattServiceWatcher_Added(DeviceWatcher sender, DeviceInformation args)
        {
            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (+)btPenGattServiceWatcher_Added");
            // Every reported interface is appended; this list is the only record here of which
            // battery services exist.
            velveRoPenBatteryServices.Add(args);

            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (-)btPenGattServiceWatcher_Added");
        }

        /// <summary>
        /// Binds the container id by the same rule as InitializeServiceAsync, without opening a
        /// service. The first id wins: with the field null, ContainerId abc stores {abc}, and a
        /// later call for container def leaves it unchanged.
        /// </summary>
        public void SetDeviceContainerId(DeviceInformation device)
        {
            string containerId = "{" + device.Properties["System.Devices.ContainerId"] + "}";
            if (string.IsNullOrEmpty(deviceContainerId) || deviceContainerId == containerId)
            {
                deviceContainerId = containerId;
            }
        }

        public async Task InitializeServiceAsync(DeviceInformation device)
        {
            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (+)InitializeServiceAsync");

            // Two guards keep a single service bound: a bound service returns at once, and a call
            // made while another is still awaiting also returns.
            if (IsServiceInitialized)
            {
                MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (-)InitializeServiceAsync ServiceInitialized");
                return;
            }
            else if (_initing)
            {
                MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (-)InitializeServiceAsync _initing");
                return;
            }
            else
            {
                try
                {
                    _initing = true;
                    string checkContainerId = "{" + device.Properties["System.Devices.ContainerId"] + "}";
                    // A device from a different container skips the whole body, leaving the
                    // service unbound with nothing logged.
                    if (string.IsNullOrEmpty(deviceContainerId) || deviceContainerId == checkContainerId)
                    {
                        deviceContainerId = checkContainerId;

                        // A null result, rather than an exception, is the case logged below, so it
                        // is checked before use.
                        service = await GattDeviceService.FromIdAsync(device.Id);

                        if (service != null)
                        {
                            // Marked initialised before notifications are configured; a failure
                            // while configuring tears the service down again, so a later call
                            // retries.
                            IsServiceInitialized = true;
                            await ConfigureServiceForNotificationsAsync().ConfigureAwait(true);
                        }
                        else
                        {
                            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] Access to the device is denied, because the application was not granted access");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures in the property lookup or FromIdAsync are logged and swallowed;
                    // IsServiceInitialized is still false then, so a later call can try again.
                    MiviTia.SCommon.VELVEROPenLogger.Logger("ERROR: Accessing your device failed!");
                    MiviTia.SCommon.VELVEROPenLogger.Logger(ex.Message);
                }
                finally
                {
                    // Cleared on every path, so a failed attempt does not block later calls.
                    _initing = false;
                }
            }

            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (-)InitializeServiceAsync");
        }

        /// <summary>
        /// Reads the battery level once on demand, while Characteristic_ValueChanged covers pushed
        /// updates. It returns quietly when no service is bound, and any read error, including an
        /// empty value, is logged and swallowed.
        /// </summary>
        public async Task UpdateBatteryLevel()
        {
            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (+) UpdateBatteryLevel");
            try {

                // Loading only battery level characteristic
                if (service == null)
                {
                    MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] UpdateBatteryLevel service null");
                    return;
                }
                else
                {
                    IReadOnlyList<GattCharacteristic> characteristics = service.GetCharacteristics(GattCharacteristicUuids.BatteryLevel);
                    MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] UpdateBatteryLevel allchars Count" + characteristics.Count);
                    if (characteristics != null && characteristics.Count > 0)
                    {
                        // Only the first battery level characteristic is read; a non-success
                        // status leaves BatteryLevel unchanged and raises no event.
                        var reading = await characteristics[0].ReadValueAsync();
                        if (reading.Status == GattCommunicationStatus.Success)
                        {
                            byte[] data = new byte[reading.Value.Length];
                            DataReader.FromBuffer(reading.Value).ReadBytes(data);

                            // The level is the first byte of the value; a value of 0x4B gives
                            // BatteryLevel 75.
                            BatteryLevel = data[0];
                            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] UpdateBatteryLevel call PenBatteryLevelChanged " + BatteryLevel);
                            PenBatteryLevelChanged(data[0]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] UpdateBatteryLevel  - Exception is occurred!");
                MiviTia.SCommon.VELVEROPenLogger.Logger(ex.Message);
            }

            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (-) UpdateBatteryLevel");
        }

        /// <summary>
        /// Runs right after the service is opened: it picks the battery characteristic, enables
        /// notifications on it, reads the starting level and starts the connection watcher. Any
        /// exception undoes the binding through DeInitializeService, so the next
        /// InitializeServiceAsync starts over.
        /// </summary>
        private async Task ConfigureServiceForNotificationsAsync()
        {
            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (+) ConfigureServiceForNotificationsAsync");

            try{
            // Obtain the characteristic for which notifications are to be received
            IReadOnlyList<GattCharacteristic> characteristics =  service.GetCharacteristics(GattCharacteristicUuids.BatteryLevel);

            MiviTia.SCommon.VELVEROPenLogger.Logger("allchars Count" + characteristics.Count);
            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] ConfigureServiceForNotificationsAsync allchars Count" + characteristics.Count);

            // With no battery level characteristic the method does nothing more, and the service
            // stays bound and marked initialised.
            if (characteristics != null && characteristics.Count > 0)
            {
                battCharacteristic = characteristics[CHARACTERISTIC_INDEX];
                // The handler is attached before notifications are enabled, so the first pushed
                // value already has a receiver.
                battCharacteristic.ValueChanged += Characteristic_ValueChanged;
                var status = await battCharacteristic.ReadClientCharacteristicConfigurationDescriptorAsync();
                if (status.Status == GattCommunicationStatus.Success || status.ClientCharacteristicConfigurationDescriptor != GattClientCharacteristicConfigurationDescriptorValue.Notify)
                {
                    await battCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                }

                // An explicit read gives BatteryLevel a value now instead of waiting for the pen's
                // next notification.
                await UpdateBatteryLevel().ConfigureAwait(true);

                // Reached only after a successful setup; the null check inside makes later
                // bindings reuse the one watcher.
                StartDeviceConnectionWatcher();
            }
            }
            catch (Exception ex)
            {
            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] ConfigureServiceForNotificationsAsync  - Exception is occurred!");
            MiviTia.SCommon.VELVEROPenLogger.Logger(ex.Message);
            DeInitializeService();
            }

            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (-) ConfigureServiceForNotificationsAsync");
        }

        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // Handles the notifications enabled in ConfigureServiceForNotificationsAsync; it runs
            // on the thread the GATT stack raises it on and does not take _semaphore.
            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (+) Characteristic_ValueChanged");

            // A Notify reported that the value has changed.
            byte[] data = new byte[args.CharacteristicValue.Length];
            DataReader.FromBuffer(args.CharacteristicValue).ReadBytes(data);

            // Stored before the delegate is called, since its subscribers read BatteryLevel.
            BatteryLevel = data[0];
            //call the battery level changed delegate
            PenBatteryLevelChanged(data[0]);

            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTService] Characteristic_ValueChanged batteryLevel: #############: " + BatteryLevel.ToString());

            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (-) Characteristic_ValueChanged");
        }

        public void StartDeviceConnectionWatcherFirst()
        {
            // Public entry that starts the connection watcher before any service is bound; calling
            // it again, or after setup has started the watcher, does nothing.
            StartDeviceConnectionWatcher();
        }

        private void StartDeviceConnectionWatcher()
        {
            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (+) StartDeviceConnectionWatcher");
            // One watcher serves the process and keeps running across disconnects, so the pen's
            // reconnect is seen through it.
            if (gattConnectionWatcher != null)
            {
                MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (-) StartDeviceConnectionWatcher already started");
                return;
            }
            // Watches every device container; the handlers pick out the pen by its container id.
            gattConnectionWatcher = PnpObject.CreateWatcher(PnpObjectType.DeviceContainer, new string[] { "System.Devices.Connected" }, String.Empty);
            gattConnectionWatcher.Updated += gattConnectionWatcher_Updated;
            gattConnectionWatcher.Removed += gattConnectionWatcher_Removed;
            gattConnectionWatcher.Start();
            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (-) StartDeviceConnectionWatcher");
        }

        /// <summary>
        /// Undoes what InitializeServiceAsync set up, so that the next call binds again. The
        /// connection watcher is left running.
        /// </summary>
        private void DeInitializeService()
        {
            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (+) DeInitializeService");
            if (battCharacteristic != null)
            {
                // The handler is detached before the service is disposed, so a value change on the
                // old characteristic no longer calls Characteristic_ValueChanged.
                battCharacteristic.ValueChanged -= Characteristic_ValueChanged;
                battCharacteristic = null;
            }
            if (service != null)
            {
                service.Dispose();
                service = null;
            }
            IsServiceInitialized = false;
            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (-) DeInitializeService");
        }

        private async void gattConnectionWatcher_Removed(PnpObjectWatcher sender, PnpObjectUpdate args)
        {
            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (+) gattConnectionWatcher_Removed");
            // Takes the same semaphore as the Updated handler, so a removal never interleaves with
            // a reconnect in progress.
            await _semaphore.WaitAsync();
            try
            { 
                // Acts only on the bound pen's container; removal of any other container is
                // ignored.
                if (deviceContainerId == args.Id)
                {
                   
                    DeInitializeService();
                    // Clearing the id lets the next device offered to InitializeServiceAsync or
                    // SetDeviceContainerId bind, whatever its container.
                    deviceContainerId = null;
                    // If battery service interfaces are still listed, listeners get the first
                    // one's enabled state; otherwise they are told the pen is disconnected.
                    if (velveRoPenBatteryServices.Count > 0)
                    {
                        if (PenGattServiceEnabled != null)
                        {
                            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService]btPenGattServiceWatcher_Updated call PenGattService Removed");
                            PenGattServiceEnabled(velveRoPenBatteryServices[0].IsEnabled);
                        }
                    }
                    else
                    {
                        MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService]btPenGattServiceWatcher_Updated call DeviceConnectionUpdated");
                        if (DeviceConnectionUpdated != null) DeviceConnectionUpdated(false);
                    }
                }
            }
            finally
            {
                // Released in finally, so a throwing subscriber cannot leave the semaphore held
                // and stall both handlers.
                _semaphore.Release();
            }
            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (-) gattConnectionWatcher_Removed");
        }

        /// <summary>
        /// Receives connection changes for every device container and is serialized with the
        /// Removed handler through _semaphore.
        /// </summary>
        private async void gattConnectionWatcher_Updated(PnpObjectWatcher sender, PnpObjectUpdate args)
        {
            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (+) gattConnectionWatcher_Updated");
            await _semaphore.WaitAsync();
            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (+) gattConnectionWatcher_Updated WaitAsync semaphore count = " + _semaphore.CurrentCount);
            try
            {
                // System.Devices.Connected is read by text; if it does not parse as "True" or
                // "False", isConnected stays false and the pen counts as disconnected.
                object connectedProperty = args.Properties["System.Devices.Connected"];
                bool isConnected = false;
                bool.TryParse(connectedProperty.ToString(), out isConnected);
                MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] gattConnectionWatcher_Updated - isConnected : " + isConnected);

                // When IsPenConnected already matches, the bound pen's state is reported again and
                // other containers are dropped. The return inside try still runs finally, so the
                // semaphore is released.
                if (IsPenConnected == isConnected)
                {
                    if (deviceContainerId == args.Id)
                    {
                        if (DeviceConnectionUpdated != null)
                        {
                            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] call DeviceConnectionUpdated" + isConnected);
                            DeviceConnectionUpdated(isConnected);
                        }
                        MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (-) gattConnectionWatcher_Updated return!");
                    }

                    return;
                }

                // A change on any other container leaves IsPenConnected and the binding alone.
                if (deviceContainerId == args.Id)
                {
                    // Only the pen's own container moves IsPenConnected.
                    IsPenConnected = isConnected;

                    if (isConnected)
                    {
                        // Reconnect path. It enumerates GATT battery services with their container
                        // ids and passes the first one whose name contains the fixed pen name to
                        // InitializeServiceAsync. That call rebinds only if the container equals
                        // deviceContainerId.
                        DeviceInformationCollection penBatteryDevices = await DeviceInformation.FindAllAsync(GattDeviceService.GetDeviceSelectorFromUuid(GattServiceUuids.Battery), new string[] { "System.Devices.ContainerId" });

                        if (penBatteryDevices.Count > 0)
                        {
                            foreach (var device in penBatteryDevices)
                            {
                                //browse enumerated device to match the found Pen
                                if (device.Name.IndexOf("Galaxy SynoRel Pen") != -1)
                                {
                                    await InitializeServiceAsync(device);
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A disconnect tears down the service but keeps deviceContainerId, so the
                        // same pen is bound again when it reconnects.
                        DeInitializeService();
                    }

                    // Raised after the rebind or teardown has finished, so subscribers see the
                    // service already in its new state.
                    if (DeviceConnectionUpdated != null)
                    {
                        MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] call DeviceConnectionUpdated" + isConnected);
                        DeviceConnectionUpdated(isConnected);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the enumeration, the rebind or a subscriber are logged and swallowed
                // here, since no caller can observe an async void handler.
                MiviTia.SCommon.VELVEROPenLogger.Logger("DeviceConnection_Updated - Exception is occurred!!");
                MiviTia.SCommon.VELVEROPenLogger.Logger(ex.Message);
            }
            finally
            {
                _semaphore.Release();
                MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (+) gattConnectionWatcher_Updated Release semaphore count = " + _semaphore.CurrentCount);
            }

            MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] (-) gattConnectionWatcher_Updated");
        }

        /// <summary>
        /// Reads the model number and software revision strings from the bound pen's device
        /// information service. Both are reset to null first. A string stays null when its
        /// characteristic is missing or its read fails, and both stay null when no pen is bound.
        /// </summary>
        public async Task GetDeviceInformation()
        {
            ModelNumberString = null;
            SoftwareRevisionString = null;
            DeviceInformationCollection deviceInformationCollection = await DeviceInformation.FindAllAsync(GattDeviceService.GetDeviceSelectorFromUuid(GattServiceUuids.DeviceInformation), new string[] { "System.Devices.ContainerId" });
            if (deviceInformationCollection.Count > 0)
            {
                GattDeviceService serviceDevice;

                foreach (DeviceInformation device in deviceInformationCollection)
                {
                    if (device.Name.IndexOf("Galaxy SynoRel Pen") != -1)
                    {
                        // This local shadows the field; this.deviceContainerId below is the bound
                        // id it is compared with.
                        string deviceContainerId = "{" + device.Properties["System.Devices.ContainerId"] + "}";
                        MiviTia.SCommon.VELVEROPenLogger.Logger("[BTMainW] GetDeviceInformation DeviceContainerId:  " + deviceContainerId);
                        // string.Compare with a null field returns non-zero, so no device matches
                        // while no pen is bound.
                        if (string.Compare(this.deviceContainerId, deviceContainerId) == 0)
                        {
                            // Each characteristic is read through its own freshly opened service,
                            // which is disposed as soon as that read ends.
                            serviceDevice = await GattDeviceService.FromIdAsync(device.Id);
                            if (serviceDevice != null)
                            {
                                IReadOnlyList<GattCharacteristic> modelNumberCharacteristicList  = serviceDevice.GetCharacteristics(GattCharacteristicUuids.ModelNumberString);
                                MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] GetDeviceInformation allchars Count: " + modelNumberCharacteristicList.Count);
                                if (modelNumberCharacteristicList != null && modelNumberCharacteristicList.Count > 0)
                                {
                                    GattReadResult modelNumberReading = await modelNumberCharacteristicList[0].ReadValueAsync();
                                    if (modelNumberReading.Status == GattCommunicationStatus.Success)
                                    {
                                        byte[] modelNumberData = new byte[modelNumberReading.Value.Length];
                                        DataReader.FromBuffer(modelNumberReading.Value).ReadBytes(modelNumberData);
                                        // The whole value is decoded as UTF-8, so every byte the
                                        // pen returns ends up in the string.
                                        ModelNumberString = Encoding.UTF8.GetString(modelNumberData, 0, modelNumberData.Length);
                                        MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] GetDeviceInformation ModelNumberString: " + ModelNumberString);
                                    }
                                }
                                serviceDevice.Dispose();
                                serviceDevice = null;
                            }

                            serviceDevice = await GattDeviceService.FromIdAsync(device.Id);
                            if (serviceDevice != null)
                            {
                                // Same steps as the model number read above, against the software
                                // revision characteristic.
                                IReadOnlyList<GattCharacteristic> softwareRevisionStringCharacteristicList = serviceDevice.GetCharacteristics(GattCharacteristicUuids.SoftwareRevisionString);
                                MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] GetDeviceInformation allchars Count: " + softwareRevisionStringCharacteristicList.Count);
                                if (softwareRevisionStringCharacteristicList != null && softwareRevisionStringCharacteristicList.Count > 0)
                                {
                                    GattReadResult softwareRevisionStringReading = await softwareRevisionStringCharacteristicList[0].ReadValueAsync();
                                    if (softwareRevisionStringReading.Status == GattCommunicationStatus.Success)
                                    {
                                        byte[] softwareRevisionStringData = new byte[softwareRevisionStringReading.Value.Length];
                                        DataReader.FromBuffer(softwareRevisionStringReading.Value).ReadBytes(softwareRevisionStringData);
                                        SoftwareRevisionString = Encoding.UTF8.GetString(softwareRevisionStringData, 0, softwareRevisionStringData.Length);
                                        MiviTia.SCommon.VELVEROPenLogger.Logger("[BTPenService] GetDeviceInformation SoftwareRevisionString: " + SoftwareRevisionString);
                                    }
                                }
                                serviceDevice.Dispose();
                                serviceDevice = null;
                            }

                            serviceDevice = null;
                        }
                    }
                }
            }
        }
    }

}
