using System.Collections.Generic;

namespace FirmwareUpdater
{
    /// <summary>
    /// An entry of the devices list: a device or a group of devices.
    /// </summary>
    public class DeviceElement
    {
        public string Name;
        public string ThumbnailUrl;
        public List<InstructionStep> InstructionSteps = new List<InstructionStep>();
    }
}
