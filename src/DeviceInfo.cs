namespace FirmwareUpdater
{
    public class DeviceInfo
    {
    }
}
