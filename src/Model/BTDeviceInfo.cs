using System;

using MiviTia.SCommon;

namespace MiviTia.Model
{
    /// <summary>
    /// Every field is held as text, including battery level.
    /// </summary>
    class BTDeviceInfo
    {
        public String _deviceName { get; set; }
        public String _connectStatus { get; set; }
        public String _batteryLevel { get; set; }

        public BTDeviceInfo()
        { }
    }
}
