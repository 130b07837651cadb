using FirmwareUpdater.FirmwareService.DFU;
using FirmwareUpdater.FirmwareService.USART;
using Telnoria.DfuFileFormat;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace FirmwareUpdater.FirmwareService
{
    /// <summary>
    /// Singleton firmware service class for STM32 devices in USB DFU mode (DfuSe), through WinUSB
    /// </summary>
    internal class DfuFirmwareService
    {
        #region Local private consts

        /// <summary>
        /// Device interface class that the WinUSB driver gives the DFU devices, refresh rate of the device search
        /// </summary>
        private static readonly Guid WINUSB_INTERFACE_GUID = new Guid("dee824ef-729b-4a0e-9c14-b7117d33a817");
        private const int DISCOVERY_REFRESH_RATE_MS = 1000;

        /// <summary>
        /// DFU functional descriptor, and the STM32 bootloader's transfer size for when it has none
        /// </summary>
        private const byte DFU_FUNCTIONAL_DESCRIPTOR_TYPE = 0x21;
        private const int DEFAULT_TRANSFER_SIZE = 2048;

        /// <summary>
        /// DFU states (bState of DFU_GETSTATUS)
        /// </summary>
        private const byte STATE_DFU_IDLE = 2;
        private const byte STATE_DFU_DNBUSY = 4;
        private const byte STATE_DFU_ERROR = 10;

        /// <summary>
        /// DfuSe commands, sent by DFU_DNLOAD in block 0
        /// </summary>
        private const byte DFUSE_SET_ADDRESS_POINTER = 0x21;
        private const byte DFUSE_ERASE_PAGE = 0x41;

        #endregion


        #region Local private types

        /// <summary>
        /// DFU class requests
        /// </summary>
        private enum DfuRequest : byte
        {
            DNLOAD = 1,
            UPLOAD = 2,
            GETSTATUS = 3,
            CLRSTATUS = 4,
            ABORT = 6,
        }

        /// <summary>
        /// DFU interface of an opened device
        /// </summary>
        private class DfuInterface : IDisposable
        {
            /// <summary>
            /// Device file and WinUSB handles
            /// </summary>
            private IntPtr m_FileHandle;
            private IntPtr m_UsbHandle;

            /// <summary>
            /// Interface number (wIndex of the class requests) and wTransferSize of the DFU functional descriptor
            /// </summary>
            private ushort m_InterfaceNumber;
            private int m_TransferSize = DEFAULT_TRANSFER_SIZE;

            /// <summary>
            /// Opens the device and reads its interface number and transfer size
            /// </summary>
            public DfuInterface(DeviceEntry device)
            {
                m_FileHandle = WinUsb.CreateFile(device.DevicePath, WinUsb.GENERIC_READ_WRITE, WinUsb.FILE_SHARE_READ_WRITE, IntPtr.Zero, WinUsb.OPEN_EXISTING, WinUsb.FILE_ATTRIBUTE_NORMAL_FLAG_OVERLAPPED, IntPtr.Zero);
                if (m_FileHandle == WinUsb.INVALID_HANDLE_VALUE)
                {
                    throw new Win32Exception();
                }

                if (!WinUsb.WinUsb_Initialize(m_FileHandle, out m_UsbHandle))
                {
                    var exception = new Win32Exception();
                    WinUsb.CloseHandle(m_FileHandle);
                    throw exception;
                }

                WinUsb.USB_INTERFACE_DESCRIPTOR descriptor;
                WinUsb.WinUsb_QueryInterfaceSettings(m_UsbHandle, 0, out descriptor);
                m_InterfaceNumber = descriptor.bInterfaceNumber;

                byte[] configuration = GetDescriptor(WinUsb.USB_CONFIGURATION_DESCRIPTOR_TYPE, 0, 0);
                for (int i = 0; i + 6 < configuration.Length && configuration[i] > 0; i += configuration[i])
                {
                    if (configuration[i + 1] == DFU_FUNCTIONAL_DESCRIPTOR_TYPE)
                    {
                        m_TransferSize = configuration[i + 5] | configuration[i + 6] << 8;
                    }
                }
            }

            /// <summary>
            /// Reads a descriptor of the device
            /// </summary>
            private byte[] GetDescriptor(byte descriptorType, byte index, ushort languageId)
            {
                byte[] buffer = new byte[4096];
                int length;
                if (!WinUsb.WinUsb_GetDescriptor(m_UsbHandle, descriptorType, index, languageId, buffer, buffer.Length, out length))
                {
                    throw new Win32Exception();
                }

                Array.Resize(ref buffer, length);
                return buffer;
            }

            /// <summary>
            /// Reads the memory layout strings (string descriptors) of all alternate settings
            /// </summary>
            public List<MappingSector> ReadSectors()
            {
                var resultList = new List<MappingSector>();

                WinUsb.USB_INTERFACE_DESCRIPTOR descriptor;
                for (byte alternateSetting = 0; WinUsb.WinUsb_QueryInterfaceSettings(m_UsbHandle, alternateSetting, out descriptor); alternateSetting++)
                {
                    // bLength, bDescriptorType, then UTF-16LE characters
                    byte[] stringDescriptor = GetDescriptor(WinUsb.USB_STRING_DESCRIPTOR_TYPE, descriptor.iInterface, WinUsb.LANGUAGE_ID_EN_US);
                    string description = Encoding.Unicode.GetString(stringDescriptor, 2, Math.Min(stringDescriptor[0], stringDescriptor.Length) - 2);

                    if (description.StartsWith("@"))
                    {
                        resultList.AddRange(ParseAlternateSetting(alternateSetting, description));
                    }
                }

                return resultList;
            }

            /// <summary>
            /// Selects an alternate setting and brings it to dfuIDLE
            /// </summary>
            public void SelectAlternateSetting(byte alternateSetting)
            {
                if (!WinUsb.WinUsb_SetCurrentAlternateSetting(m_UsbHandle, alternateSetting))
                {
                    throw new Win32Exception();
                }

                byte state = GetStatus()[4];
                if (state == STATE_DFU_ERROR)
                {
                    Request(DfuRequest.CLRSTATUS, 0, null, 0);
                }
                else if (state != STATE_DFU_IDLE)
                {
                    Request(DfuRequest.ABORT, 0, null, 0);
                }
            }

            /// <summary>
            /// Sends a DFU class request to the interface (UPLOAD and GETSTATUS device to host)
            /// </summary>
            /// <returns>Number of bytes transferred</returns>
            private int Request(DfuRequest request, ushort value, byte[] buffer, int length)
            {
                var setupPacket = new WinUsb.WINUSB_SETUP_PACKET
                {
                    RequestType = (byte)(request == DfuRequest.UPLOAD || request == DfuRequest.GETSTATUS ? 0xA1 : 0x21),
                    Request = (byte)request,
                    Value = value,
                    Index = m_InterfaceNumber,
                    Length = (ushort)length,
                };

                int transferred;
                if (!WinUsb.WinUsb_ControlTransfer(m_UsbHandle, setupPacket, buffer, length, out transferred, IntPtr.Zero))
                {
                    throw new Win32Exception();
                }

                return transferred;
            }

            /// <summary>
            /// DFU_GETSTATUS: bStatus, bwPollTimeout (3 bytes), bState, iString
            /// </summary>
            private byte[] GetStatus()
            {
                byte[] status = new byte[6];
                Request(DfuRequest.GETSTATUS, 0, status, status.Length);
                return status;
            }

            /// <summary>
            /// Sends DFU_DNLOAD and polls DFU_GETSTATUS while the device is busy
            /// </summary>
            private void Download(ushort block, byte[] data)
            {
                Request(DfuRequest.DNLOAD, block, data, data.Length);

                byte[] status;
                while ((status = GetStatus())[4] == STATE_DFU_DNBUSY)
                {
                    Thread.Sleep(status[1] | status[2] << 8 | status[3] << 16);
                }

                if (status[0] != 0)
                {
                    throw new Exception("DFU error 0x" + status[0].ToString("X2") + " in state " + status[4]);
                }
            }

            /// <summary>
            /// Sends a DfuSe command (set address pointer, erase page)
            /// </summary>
            public void DfuSeCommand(byte command, uint address)
            {
                Download(0, new byte[] { command, (byte)address, (byte)(address >> 8), (byte)(address >> 16), (byte)(address >> 24) });
            }

            /// <summary>
            /// Writes data at address, in transfer size blocks from block 2
            /// </summary>
            public void Write(uint address, byte[] data, Action<int> onBlockWritten)
            {
                DfuSeCommand(DFUSE_SET_ADDRESS_POINTER, address);

                for (int offset = 0, block = 2; offset < data.Length; offset += m_TransferSize, block++)
                {
                    byte[] buffer = new byte[Math.Min(m_TransferSize, data.Length - offset)];
                    Array.Copy(data, offset, buffer, 0, buffer.Length);
                    Download((ushort)block, buffer);
                    onBlockWritten(buffer.Length);
                }
            }

            /// <summary>
            /// Reads length bytes at address, in transfer size blocks from block 2
            /// </summary>
            public byte[] Read(uint address, int length)
            {
                DfuSeCommand(DFUSE_SET_ADDRESS_POINTER, address);
                Request(DfuRequest.ABORT, 0, null, 0); // DFU_UPLOAD starts from dfuIDLE

                byte[] data = new byte[length];
                for (int offset = 0, block = 2; offset < length; offset += m_TransferSize, block++)
                {
                    byte[] buffer = new byte[Math.Min(m_TransferSize, length - offset)];
                    if (Request(DfuRequest.UPLOAD, (ushort)block, buffer, buffer.Length) != buffer.Length)
                    {
                        throw new Exception("Reading failed");
                    }

                    Array.Copy(buffer, 0, data, offset, buffer.Length);
                }

                Request(DfuRequest.ABORT, 0, null, 0);
                return data;
            }

            /// <summary>
            /// Leaves DFU mode: the device starts the program at address
            /// </summary>
            public void Leave(uint address)
            {
                DfuSeCommand(DFUSE_SET_ADDRESS_POINTER, address);
                Request(DfuRequest.DNLOAD, 0, null, 0);
                try
                {
                    GetStatus(); // Starts the manifestation; the device may reset before it answers
                }
                catch (Exception)
                {
                }
            }

            public void Dispose()
            {
                WinUsb.WinUsb_Free(m_UsbHandle);
                WinUsb.CloseHandle(m_FileHandle);
            }
        }

        #endregion


        #region Public types

        /// <summary>
        /// Memory sector of a device, from the memory layout string of an alternate setting
        /// </summary>
        public class MappingSector
        {
            /// <summary>
            /// Type of mapping sector
            /// </summary>
            public MemorySectorType Type { get; }

            /// <summary>
            /// Sector start address
            /// </summary>
            public uint StartAddress { get; }

            /// <summary>
            /// Size in bytes, whether DfuSe can erase it, alternate setting of the DFU interface that reaches it
            /// </summary>
            internal uint SectorSize { get; }
            internal bool Erasable { get; }
            internal byte AlternateSetting { get; }

            internal MappingSector(byte alternateSetting, UsartFirmwareService.MappingSector sector)
            {
                Type = (MemorySectorType)sector.Type;
                StartAddress = sector.StartAddress;
                SectorSize = sector.SectorSize;
                Erasable = sector.Mode.HasFlag(UsartFirmwareService.MappingSector.SectorMode.Erase);
                AlternateSetting = alternateSetting;
            }
        }

        #endregion


        #region Private members variables

        /// <summary>
        /// Sectors of the found devices
        /// </summary>
        private Dictionary<DeviceEntry, List<MappingSector>> m_SectorLists = new Dictionary<DeviceEntry, List<MappingSector>>();

        /// <summary>
        /// Task tread
        /// </summary>
        private Thread m_TaskThread;

        #endregion


        #region Public members variables and events

        /// <summary>
        /// Collection of found device entries
        /// </summary>
        public List<DeviceEntry> ConnectedDevices = new List<DeviceEntry>();

        /// <summary>
        /// Indicator that program is looking for devices
        /// </summary>
        public bool LookingForDevices = false;


        /// <summary>
        /// Fires when device found
        /// </summary>
        public event DeviceFoundEventHandler OnDevicesFound;

        /// <summary>
        /// Called to indicate firmware update progress
        /// </summary>
        public event FirmwareUpdateProgressEventHandler OnFirmwareUpdateProgress;

        /// <summary>
        /// Called when sequence of update firmware is finished
        /// </summary>
        public event FirmwareUpdateDoneEventHandler OnFirmwareUpdateDone;

        /// <summary>
        /// Called when data read from a device by DownloadData is there
        /// </summary>
        public event DataDownloadDoneEventHandler OnDataDownloadDone;

        #endregion


        #region Singleton

        /// <summary>
        /// Singleton lazy pattern
        /// </summary>
        private static readonly Lazy<DfuFirmwareService> s_Instance = new Lazy<DfuFirmwareService>(() => new DfuFirmwareService());

        /// <summary>
        /// Singleton instance
        /// </summary>
        public static DfuFirmwareService Instance { get { return s_Instance.Value; } }

        #endregion


        #region Internal static

        /// <summary>
        /// Parses the memory layout string of an alternate setting
        /// </summary>
        /// <param name="alternateSetting">Alternate setting the string belongs to</param>
        /// <param name="description">Memory layout, e.g. "@Internal Flash  /0x08000000/04*016Kg,01*064Kg,07*128Kg"</param>
        /// <returns>List of sectors</returns>
        internal static List<MappingSector> ParseAlternateSetting(byte alternateSetting, string description)
        {
            return UsartFirmwareService.ParseSectorsListFromDescription(description).Select(x => new MappingSector(alternateSetting, x)).ToList();
        }

        #endregion


        #region Public methods

        /// <summary>
        /// Looks for DFU devices until some are found or LookingForDevices is set false
        /// </summary>
        public void LookForDevices()
        {
            LookingForDevices = true;

            ConnectedDevices.Clear();
            m_SectorLists.Clear();

            while (LookingForDevices && ConnectedDevices.Count == 0)
            {
                foreach (var deviceInterface in WinUsb.GetDeviceInterfaces(WINUSB_INTERFACE_GUID))
                {
                    var device = new DeviceEntry(deviceInterface.Key, deviceInterface.Value);
                    if (!SettingsInternal.SupportedDevices.Exists(x => x.DeviceType == DeviceType.STM32_DFU && x.VID == device.VID && x.PID == device.PID))
                    {
                        continue;
                    }

                    try
                    {
                        List<MappingSector> sectors;
                        using (var dfu = new DfuInterface(device))
                        {
                            sectors = dfu.ReadSectors();
                        }

                        ConnectedDevices.Add(device);
                        m_SectorLists[device] = sectors;
                    }
                    catch (Exception)
                    {
                        // Device not ready (still enumerating or opened elsewhere), next round
                    }
                }

                if (ConnectedDevices.Count == 0)
                {
                    Thread.Sleep(DISCOVERY_REFRESH_RATE_MS);
                }
            }

            LookingForDevices = false;

            OnDevicesFound?.Invoke(this, new DeviceFoundEventArgs(ConnectedDevices.Count));
        }

        /// <summary>
        /// USB identity of the connected device (zeros when there is none)
        /// </summary>
        public DeviceParams GetParamsFromConnectedDevice()
        {
            var deviceParams = new DeviceParams();
            if (ConnectedDevices.Count > 0)
            {
                deviceParams.VID = ConnectedDevices[0].VID;
                deviceParams.PID = ConnectedDevices[0].PID;
            }

            return deviceParams;
        }

        /// <summary>
        /// Memory sectors of a found device, null when the device was not found
        /// </summary>
        public List<MappingSector> GetSectorList(DeviceEntry device)
        {
            List<MappingSector> sectors;
            m_SectorLists.TryGetValue(device, out sectors);
            return sectors;
        }

        /// <summary>
        /// Reads length bytes at address on the task thread, then fires OnDataDownloadDone
        /// </summary>
        public void DownloadData(DeviceEntry device, uint address, int length)
        {
            m_TaskThread = new Thread(() =>
            {
                byte[] data = null;
                try
                {
                    var sector = GetSectorList(device).First(x => address >= x.StartAddress && address < x.StartAddress + x.SectorSize);

                    using (var dfu = new DfuInterface(device))
                    {
                        dfu.SelectAlternateSetting(sector.AlternateSetting);
                        data = dfu.Read(address, length);
                    }
                }
                catch (Exception)
                {
                    // Data stays null: the read failed
                }

                OnDataDownloadDone?.Invoke(this, new DataDownloadDoneEventArgs(device, data));
            });
            m_TaskThread.Name = "DataDownload-Thread";
            m_TaskThread.Start();
        }

        #endregion


        #region Methods for burning firmware

        /// <summary>
        /// Updates firmware of device
        /// </summary>
        /// <param name="deviceEntry">Device to update</param>
        /// <param name="filePath">DFU file containing firmware</param>
        /// <param name="verify">Read back and compare what was written</param>
        public void UpdateFirmware(DeviceEntry deviceEntry, string filePath, bool verify)
        {
            if (!Path.GetExtension(filePath).Equals(".dfu"))
            {
                OnFirmwareUpdateProgress?.Invoke(this, new FirmwareUpdateProgressEventArgs(deviceEntry, 100, "Wrong file format", true));
                OnFirmwareUpdateDone?.Invoke(this, new FirmwareUpdateDoneEventArgs(deviceEntry));
                return;
            }

            m_TaskThread = new Thread(() => DoFirmwareUpdate(deviceEntry, filePath, verify));
            m_TaskThread.Name = "FirmwareUpdate-Thread";
            m_TaskThread.Priority = ThreadPriority.AboveNormal;
            m_TaskThread.Start();
        }

        private void DoFirmwareUpdate(DeviceEntry deviceEntry, string filePath, bool verify)
        {
            try
            {
                var dfuFile = new DfuFile(filePath);
                var sectors = GetSectorList(deviceEntry);

                long totalBytes = dfuFile.DfuImagesList.Sum(x => x.ImageElementsList.Sum(y => (long)y.ElementSize)) * (verify ? 2 : 1);
                long doneBytes = 0;
                int lastProgress100 = 0;
                Action<int, string> progress = (count, message) =>
                {
                    doneBytes += count;
                    int progress100 = (int)(100 * doneBytes / totalBytes);
                    if (progress100 != lastProgress100)
                    {
                        lastProgress100 = progress100;
                        OnFirmwareUpdateProgress?.Invoke(this, new FirmwareUpdateProgressEventArgs(deviceEntry, lastProgress100, message, false));
                    }
                };

                using (var dfu = new DfuInterface(deviceEntry))
                {
                    foreach (DfuImage dfuImage in dfuFile.DfuImagesList)
                    { // Program can contain multiple images, one an alternate setting
                        dfu.SelectAlternateSetting(dfuImage.TargetPrefix.AlternateSettings);

                        // Erase all sectors of the image first, so that no element erases another
                        OnFirmwareUpdateProgress?.Invoke(this, new FirmwareUpdateProgressEventArgs(deviceEntry, lastProgress100, "Erasing memory…", false));
                        foreach (var sector in sectors.Where(x => x.Erasable && dfuImage.ImageElementsList.Any(y => x.StartAddress < y.ElementAddress + (uint)y.ElementSize && y.ElementAddress < x.StartAddress + x.SectorSize)))
                        {
                            dfu.DfuSeCommand(DFUSE_ERASE_PAGE, sector.StartAddress);
                        }

                        foreach (var element in dfuImage.ImageElementsList)
                        {
                            dfu.Write(element.ElementAddress, element.Data, count => progress(count, "Writing program…"));

                            if (verify)
                            {
                                if (!dfu.Read(element.ElementAddress, element.ElementSize).SequenceEqual(element.Data))
                                {
                                    throw new Exception("Verification failed");
                                }
                                progress(element.ElementSize, "Verifying program…");
                            }
                        }
                    }

                    dfu.Leave(dfuFile.DfuImagesList.First().ImageElementsList.First().ElementAddress);
                }

                OnFirmwareUpdateProgress?.Invoke(this, new FirmwareUpdateProgressEventArgs(deviceEntry, 100, "Programming complete", false));
                OnFirmwareUpdateDone?.Invoke(this, new FirmwareUpdateDoneEventArgs(deviceEntry));
            }
            catch (Exception ex)
            {
                OnFirmwareUpdateProgress?.Invoke(this, new FirmwareUpdateProgressEventArgs(deviceEntry, 100, ex.Message, true));
            }
        }

        #endregion
    }
}
