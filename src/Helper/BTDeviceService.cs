/*
 * Keeps a shared BTDeviceService, reachable through Instance, that runs a Windows DeviceWatcher
 * over Bluetooth LE association endpoints. It records found devices in DeviceItems and passes each
 * watcher event on to this class's own events of the same name. BLEDevicePaired fires when a
 * device is reported already paired, or when an update turns an unpaired device into a paired one.
 * StartWatcher empties the list and builds a fresh watcher, and StopWatcher lets the Stopped
 * handler empty the list again.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using Windows.Foundation;
using VELVEROPenStatus = MiviTia.VELVEROPenStatus;

namespace MiviTia.Helper{
    class BTDeviceService
    {
        private DeviceWatcher deviceWatcher;
        /// <summary>
        /// Only DeviceWatcher_Added adds entries, and Stopped and ClearDevice empty it;
        /// DeviceWatcher_Updated looks devices up here by Id.
        /// </summary>
        public Collection<DeviceInformation> DeviceItems = new Collection<DeviceInformation>();

        private static BTDeviceService instance = new BTDeviceService();
        public static BTDeviceService Instance { get { return instance; } }

        /// <summary>
        /// The protection level the last pairing ended with.
        /// </summary>
        public static DevicePairingProtectionLevel PairingResultingProtectionLevel;

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, Object> EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, Object> Stopped;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;

        public event TypedEventHandler<DeviceWatcher, object> BLEDevicePaired;

        public BTDeviceService()
        {
        }

        public void StartWatcher()
        {
            // A watcher that is Started or EnumerationCompleted is left running, so a repeat call
            // neither builds a second watcher nor clears the list.
            if (deviceWatcher != null)
            {
                if (deviceWatcher.Status == DeviceWatcherStatus.Started || deviceWatcher.Status == DeviceWatcherStatus.EnumerationCompleted)
                {
                    return;
                }
            }

            // The query keeps only endpoints whose protocol id matches this value; the null that
            // follows asks for no extra properties.
            String aqsAllLEDevices = "(System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\")";
            deviceWatcher = DeviceInformation.CreateWatcher(
                    aqsAllLEDevices,
                    null,
                    DeviceInformationKind.AssociationEndpoint);

            // Register event handlers before starting the watcher.
            // Added, Updated and Removed are required to get all nearby devices
            deviceWatcher.Added += DeviceWatcher_Added;
            deviceWatcher.Updated += DeviceWatcher_Updated;
            deviceWatcher.Removed += DeviceWatcher_Removed;

            // EnumerationCompleted and Stopped are optional to implement.
            deviceWatcher.EnumerationCompleted += DeviceWatcher_EnumerationCompleted;
            deviceWatcher.Stopped += DeviceWatcher_Stopped;


            // Start over with an empty collection.
            ClearDevice();

            deviceWatcher.Start();
        }

        /// <summary>
        /// Stops the watcher while it runs; its Stopped handler then clears the list.
        /// </summary>
        public void StopWatcher()
        {
            if (deviceWatcher != null)
            {
                if (deviceWatcher.Status == DeviceWatcherStatus.Started || deviceWatcher.Status == DeviceWatcherStatus.EnumerationCompleted)
                {
                    deviceWatcher.Stop();
                }
            }
        }

        private void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation args)
        {
            // With nobody subscribed to Added, the device is not stored either, so later updates
            // for it find no match in DeviceItems.
            if (Added != null)
            {
                // A device that is already paired when first reported raises BLEDevicePaired
                // before it is stored and Added fires.
                if (args.Pairing.IsPaired)
                {
                    if (BLEDevicePaired != null)
                    {
                        BLEDevicePaired(sender, null);
                    }
                }

                DeviceItems.Add(args);
                Added(sender, args);
            }
        }

        private void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            // The loop matches stored devices by Id and applies the update in place.
            foreach (DeviceInformation deviceItem in DeviceItems)
            {
                if (deviceItem.Id == args.Id)
                {
                    // The old pairing state is read before Update, so only a change from unpaired
                    // to paired raises BLEDevicePaired; an update on a device that was already
                    // paired raises nothing.
                    bool paired = deviceItem.Pairing.IsPaired;

                    deviceItem.Update(args);

                    if (!paired && deviceItem.Pairing.IsPaired)
                    {
                        if (BLEDevicePaired != null)
                        {
                            BLEDevicePaired(sender, null);
                        }
                    }
                }
            }


            // Updated is passed on even when no stored device matched the update.
            if (Updated != null )
            {
                Updated(sender, args);
            }
        }

        private void DeviceWatcher_Stopped(DeviceWatcher sender, Object args)
        {
            if (Stopped != null)
            {
                Stopped(sender, args);
            }
            // Subscribers to Stopped run before the list is emptied, so they can still read
            // DeviceItems.
            ClearDevice();
        }

        private void DeviceWatcher_EnumerationCompleted(DeviceWatcher sender, Object args)
        {
            if (EnumerationCompleted != null)
            {
                EnumerationCompleted(sender, args);
            }
        }

        private void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            if (Removed != null)
            {
                Removed(sender, args);
            }
        }
        public void ClearDevice()
        {
            DeviceItems.Clear();
        }
    }
}
