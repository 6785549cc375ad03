/*
 * Delegate type for reporting whether the pen's GATT service is enabled.
 */
namespace MiviTia.Helper
{
    public delegate void PenGattServiceEnabledHandler(bool isEnabled);
}
