/*
 * Delegate type for reporting whether a device is now connected.
 */
namespace MiviTia.Helper
{
    public delegate void DeviceConnectionUpdatedHandler(bool isConnected);
}
