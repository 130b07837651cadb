using System;

namespace FirmwareUpdater.FirmwareService.DFU
{
    public delegate void DataDownloadDoneEventHandler(object sender, DataDownloadDoneEventArgs e);

    /// <summary>
    /// Represents the end of a data download (read) from a device
    /// </summary>
    public class DataDownloadDoneEventArgs : EventArgs
    {
        public DataDownloadDoneEventArgs(DeviceEntry deviceEntry, byte[] data)
        {
            Device = deviceEntry;
            Data = data;
        }

        /// <summary>
        /// Device read from
        /// </summary>
        public DeviceEntry Device { get; }

        /// <summary>
        /// Data read, null when the read failed
        /// </summary>
        public byte[] Data { get; }
    }
}
