using System.Collections.Generic;

namespace FirmwareUpdater
{
    /// <summary>
    /// A group of devices shown as one entry of the devices list.
    /// </summary>
    public class DeviceGroup : DeviceElement
    {
        public List<Device> SubdevicesList = new List<Device>();

        public DeviceGroup(DeviceElement deviceElement)
        {
            Name                = deviceElement.Name;
            ThumbnailUrl        = deviceElement.ThumbnailUrl;
            InstructionSteps    = deviceElement.InstructionSteps;
        }
    }
}
