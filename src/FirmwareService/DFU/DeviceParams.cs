using System;

namespace FirmwareUpdater.FirmwareService.DFU
{
    /// <summary>
    /// USB identity (VID, PID) of a connected DFU device
    /// </summary>
    public class DeviceParams
    {
        public UInt16 VID;
        public UInt16 PID;
    }
}
