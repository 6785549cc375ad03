/*
 * Holds a device's name, connection status and battery level as plain settable strings.
 */
using System;

using MiviTia.SCommon;

namespace MiviTia.Model
{
    class BTDeviceInfo
    {
        public String DeviceName { get; set; }
        public String ConnectStatus { get; set; }
        public String BatteryLevel { get; set; }

        public BTDeviceInfo()
        { }
    }
}
