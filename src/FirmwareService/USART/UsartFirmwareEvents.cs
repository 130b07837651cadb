/*
 * Nests one delegate type, taking a DeviceEntry, for device-disconnected handlers.
 */
namespace FirmwareUpdater.FirmwareService.USART
{
    public class UsartFirmwareEvents
    {
        public delegate void UsartService_DeviceDisconnected(DeviceEntry device);
    }
}
