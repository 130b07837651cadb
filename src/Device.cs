using System;
using System.Collections.Generic;

namespace FirmwareUpdater
{
    /// <summary>
    /// A device of the devices list, with its firmware.
    /// </summary>
    public class Device : DeviceElement
    {
        public UInt16 VID;
        public UInt16 PID;
        public DeviceType DeviceType;
        public DeviceFlags Flags;
        public List<string> Aliases = new List<string>();
        public List<Firmware> FirmwareList = new List<Firmware>();

        /// <summary>
        /// The connected device found for this device.
        /// </summary>
        public DeviceEntry DeviceEntry;

        public Device()
        {
        }

        public Device(DeviceElement deviceElement)
        {
            Name                = deviceElement.Name;
            ThumbnailUrl        = deviceElement.ThumbnailUrl;
            InstructionSteps    = deviceElement.InstructionSteps;
        }

        public override bool Equals(object obj)
        {
            var item = obj as Device;

            return (item != null &&
                    VID     == item.VID &&
                    PID     == item.PID &&
                    String.Equals(Name, item.Name));
        }

        public override int GetHashCode()
        {
            unchecked // Overflow is fine, just wrap
            {
                int hash = 381472197;
                hash = hash * -1521134295 + VID.GetHashCode();
                hash = hash * -1521134295 + PID.GetHashCode();
                hash = hash * -1521134295 + (Name ?? String.Empty).GetHashCode();
                return hash;
            }
        }
    }
}
