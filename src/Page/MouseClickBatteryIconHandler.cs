/*
 * Delegate type for a battery icon click, with a raiseEvent flag.
 */
namespace MiviTia.Page
{
    public delegate void MouseClickBatteryIconHandler(bool raiseEvent);
}
