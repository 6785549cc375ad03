namespace MiviTia.Helper
{
    /// <summary>
    /// batteryLevel carries the pen's reported battery level.
    /// </summary>
    public delegate void PenBatteryLevelChangedHandler(uint batteryLevel);
}
