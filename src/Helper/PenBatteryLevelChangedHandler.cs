namespace MiviTia.Helper
{
    /// <summary>
    /// batterLevel carries the pen's reported battery level.
    /// </summary>
    public delegate void PenBatteryLevelChangedHandler(uint batterLevel);
}
