using Telnoria.DfuFileFormat;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace FirmwareUpdater.FirmwareService.Esp32
{
    /// <summary>
    /// Singleton firmware service class for ESP32 devices in their serial ROM loader
    /// </summary>
    internal class EspFirmwareService
    {
        #region Local private consts

        /// <summary>
        /// Maximal number of SYNC attempts
        /// </summary>
        private const int MAX_ERRORS_COUNT = 5;

        /// <summary>
        /// Default baudrate of ROM loader
        /// </summary>
        private const int DEFAULT_BAUDRATE = 115200;

        /// <summary>
        /// Size of one FLASH_DATA block
        /// </summary>
        private const int FLASH_BLOCK_SIZE = 0x400;

        /// <summary>
        /// Time to wait for answer to SYNC
        /// </summary>
        private const int SYNC_TIMEOUT_MS = 100;

        /// <summary>
        /// Time to wait for answer to command
        /// </summary>
        private const int COMMAND_TIMEOUT_MS = 3000;

        /// <summary>
        /// Time to wait for erase of one megabyte (FLASH_BEGIN)
        /// </summary>
        private const int ERASE_TIMEOUT_PER_MB_MS = 30000;

        /// <summary>
        /// SLIP frame end and escape bytes
        /// </summary>
        private const byte SLIP_END = 0xC0;
        private const byte SLIP_ESC = 0xDB;
        private const byte SLIP_ESC_END = 0xDC;
        private const byte SLIP_ESC_ESC = 0xDD;

        #endregion


        #region Private members variables

        /// <summary>
        /// Task thread
        /// </summary>
        private Thread m_TaskThread;

        #endregion


        #region Public members variables

        /// <summary>
        /// Collection of found device entries
        /// </summary>
        public List<DeviceEntry> ConnectedDevices = new List<DeviceEntry>();


        /// <summary>
        /// Indicator that program is looking for devices
        /// </summary>
        public bool LookingForDevices = false;

        #endregion


        #region Public event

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

        #endregion


        #region Singleton

        /// <summary>
        /// Singleton lazy pattern
        /// </summary>
        private static readonly Lazy<EspFirmwareService> s_Instance = new Lazy<EspFirmwareService>(() => new EspFirmwareService());


        /// <summary>
        /// Singleton instance
        /// </summary>
        public static EspFirmwareService Instance
        {
            get
            {
                return s_Instance.Value;
            }
        }

        #endregion


        #region Private local methods

        /// <summary>
        /// Sends data as one SLIP frame
        /// </summary>
        /// <param name="port">Opened port</param>
        /// <param name="data">Data to send</param>
        private void WriteFrame(SerialPort port, byte[] data)
        {
            var frame = new List<byte> { SLIP_END };
            foreach (byte dataByte in data)
            {
                if (dataByte == SLIP_END)
                {
                    frame.AddRange(new byte[] { SLIP_ESC, SLIP_ESC_END });
                }
                else if (dataByte == SLIP_ESC)
                {
                    frame.AddRange(new byte[] { SLIP_ESC, SLIP_ESC_ESC });
                }
                else
                {
                    frame.Add(dataByte);
                }
            }
            frame.Add(SLIP_END);

            port.Write(frame.ToArray(), 0, frame.Count);
        }


        /// <summary>
        /// Reads one SLIP frame
        /// </summary>
        /// <param name="port">Opened port</param>
        /// <returns>Data of frame</returns>
        private byte[] ReadFrame(SerialPort port)
        {
            while (port.ReadByte() != SLIP_END)
            {
                // Skip bytes outside of frame
            }

            var frame = new List<byte>();
            int read;
            while ((read = port.ReadByte()) != SLIP_END || frame.Count == 0)
            {
                if (read == SLIP_END)
                {
                    continue; // End of previous frame, this one starts now
                }
                if (read == SLIP_ESC)
                {
                    read = port.ReadByte() == SLIP_ESC_END ? SLIP_END : SLIP_ESC;
                }
                frame.Add((byte)read);
            }

            return frame.ToArray();
        }


        /// <summary>
        /// Sends command and waits for its response
        /// </summary>
        /// <param name="port">Opened port</param>
        /// <param name="command">Command to send</param>
        /// <param name="timeoutMs">Time to wait for response</param>
        /// <returns>Response to command</returns>
        /// <remarks>Throws TimeoutException when device does not answer and exception with error name when it answers with error</remarks>
        private Esp32.EspCommand SendCommand(SerialPort port, Esp32.EspCommand command, int timeoutMs)
        {
            port.ReadTimeout = timeoutMs;
            WriteFrame(port, command.ToArray());

            Esp32.EspCommand response;
            do
            {
                // Skips other frames, e.g. further responses ROM gives to one SYNC
                response = new Esp32.EspCommand(ReadFrame(port));
            }
            while (response.Direction != Esp32.Directions.Response || response.CommandCode != command.CommandCode);

            // ESP32 ROM loader ends data with status, error and two reserved bytes
            if (response.Data[response.Data.Length - 4] != 0)
            {
                throw new Exception("Device error: " + (Esp32.EspErrorCodes)response.Data[response.Data.Length - 3]);
            }

            return response;
        }


        /// <summary>
        /// Resets device into ROM loader with DTR/RTS and synchronizes with it
        /// </summary>
        /// <param name="port">Opened port</param>
        /// <returns>True if ROM loader answered, false otherwise</returns>
        private bool ResetAndSync(SerialPort port)
        {
            port.DtrEnable = false; // IO0 high
            port.RtsEnable = true;  // EN low, chip in reset
            Thread.Sleep(100);
            port.DtrEnable = true;  // IO0 low, boot into ROM loader
            port.RtsEnable = false; // EN high, chip runs
            Thread.Sleep(50);
            port.DtrEnable = false;

            for (int i = 0; i < MAX_ERRORS_COUNT; i++)
            {
                port.DiscardInBuffer();
                try
                {
                    SendCommand(port, Esp32.GetSyncCommand(), SYNC_TIMEOUT_MS);
                    return true;
                }
                catch (TimeoutException)
                {
                    // Try again
                }
            }

            return false;
        }

        #endregion


        #region Public interface

        /// <summary>
        /// Looks for ESP32 devices on serial ports of specific USB device
        /// </summary>
        /// <param name="vid">Vendor ID to look for</param>
        /// <param name="pid">Product ID to look for</param>
        public void LookForDevices(UInt16 vid, UInt16 pid)
        {
            if (LookingForDevices)
            {
                throw new Exception("Already detecting devices");
            }

            LookingForDevices = true;

            ConnectedDevices.Clear();

            while (LookingForDevices && ConnectedDevices.Count == 0)
            {
                foreach (string portName in USART.Utility.GetPortNames(vid, pid))
                {
                    try
                    {
                        using (var port = new SerialPort(portName, DEFAULT_BAUDRATE))
                        {
                            port.Open();

                            if (ResetAndSync(port))
                            {
                                ConnectedDevices.Add(new DeviceEntry(vid, pid, portName));
                            }
                        }
                    }
                    catch
                    {
                        // Port busy or gone, try again in next round
                    }
                }

                if (ConnectedDevices.Count == 0)
                {
                    Thread.Sleep(1000);
                }
            }

            LookingForDevices = false;

            OnDevicesFound?.Invoke(this, new DeviceFoundEventArgs(ConnectedDevices.Count));
        }

        #endregion


        #region Methods for burning firmware

        /// <summary>
        /// Updates firmware of device
        /// </summary>
        /// <param name="deviceEntry">Device to update</param>
        /// <param name="filePath">DFU file containing firmware</param>
        public void UpdateFirmware(DeviceEntry deviceEntry, string filePath)
        {
            if (!Path.GetExtension(filePath).Equals(".dfu"))
            {
                OnFirmwareUpdateProgress?.Invoke(this, new FirmwareUpdateProgressEventArgs(deviceEntry, 100, "Wrong file format", true));
                OnFirmwareUpdateDone?.Invoke(this, new FirmwareUpdateDoneEventArgs(deviceEntry));
                return;
            }

            m_TaskThread = new Thread(() => DoFirmwareUpdate(deviceEntry, filePath));
            m_TaskThread.Name = "FirmwareUpdate-Thread";
            m_TaskThread.Priority = ThreadPriority.AboveNormal;
            m_TaskThread.Start();
        }


        /// <summary>
        /// Writes each element of DFU file at its address as flash offset
        /// </summary>
        /// <param name="deviceEntry">Device to update</param>
        /// <param name="filePath">DFU file containing firmware</param>
        private void DoFirmwareUpdate(DeviceEntry deviceEntry, string filePath)
        {
            try
            {
                var elements = new DfuFile(filePath).DfuImagesList.SelectMany(image => image.ImageElementsList).ToList();
                int totalSize = elements.Sum(element => element.ElementSize);
                int writtenBytesCount = 0;
                int lastProgress100 = -1;

                using (var port = new SerialPort(deviceEntry.SerialPortName, DEFAULT_BAUDRATE))
                {
                    port.Open();

                    if (!ResetAndSync(port))
                    {
                        throw new Exception("Device is not responding");
                    }

                    foreach (var element in elements)
                    {
                        int blocksCount = (element.ElementSize + FLASH_BLOCK_SIZE - 1) / FLASH_BLOCK_SIZE;
                        int eraseSize = blocksCount * FLASH_BLOCK_SIZE;

                        SendCommand(port, Esp32.GetFlashBeginCommand(eraseSize, blocksCount, FLASH_BLOCK_SIZE, (int)element.ElementAddress),
                            Math.Max(COMMAND_TIMEOUT_MS, (int)((long)eraseSize * ERASE_TIMEOUT_PER_MB_MS / 0x100000)));

                        for (int i = 0; i < blocksCount; i++)
                        {
                            // Last block padded with 0xFF
                            var block = Enumerable.Repeat((byte)0xFF, FLASH_BLOCK_SIZE).ToArray();
                            int count = Math.Min(FLASH_BLOCK_SIZE, element.ElementSize - i * FLASH_BLOCK_SIZE);
                            Array.Copy(element.Data, i * FLASH_BLOCK_SIZE, block, 0, count);

                            SendCommand(port, Esp32.GetFlashDataCommand(block, i), COMMAND_TIMEOUT_MS);

                            writtenBytesCount += count;
                            int progress100 = 100 * writtenBytesCount / totalSize;
                            if (progress100 != lastProgress100)
                            {
                                lastProgress100 = progress100;
                                OnFirmwareUpdateProgress?.Invoke(this, new FirmwareUpdateProgressEventArgs(deviceEntry, lastProgress100, "Writing program…", false));
                            }
                        }
                    }

                    SendCommand(port, Esp32.GetFlashEndCommand(true), COMMAND_TIMEOUT_MS);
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
