/*
 * Drives a serial bootloader protocol to find devices, keep them alive and program firmware from
 * DFU files. Discovery writes the 0x7F discovery byte to each port until an ACK and then a NACK
 * come back. Each such port is registered as a DeviceEntry paired with a private DeviceData
 * holder, and a background thread per device then polls GET_ID every second, disconnecting after
 * five straight failures. Every command other than GET checks the command list that a successful
 * GET stores in DeviceData, and GET_ID fills the chip ID and the sector map taken from
 * SupportedChipsList. All exchanges on a port run under that device's SerialPortLock, which the
 * keep-alive thread and the firmware thread share, and an update erases the sectors each DFU
 * element overlaps before writing it in blocks of at most 256 bytes.
 */
using FirmwareUpdater.FirmwareService;
using Telnoria.DfuFileFormat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace FirmwareUpdater.FirmwareService.USART
{
    /// <summary>
    /// Singleton firmware service class
    /// </summary>
    internal class UsartFirmwareService
    {
        #region Local private consts

        /// <summary>
        /// Maximal number of errors before message die
        /// </summary>
        private const int MAX_ERRORS_COUNT = 5;

        /// <summary>
        /// Refresh rate ofobtain data operation
        /// </summary>
        private const int DISCOVERY_REFRESH_RATE_MS = 50;

        #endregion


        #region Public consts

        /// <summary>
        /// Default initialization byte 0x7F used for discovery devices
        /// </summary>
        public const byte DISCOVERY_BYTE = 0x7F;

        /// <summary>
        /// Default baudrate
        /// </summary>
        public const int DEFAULT_BAUDRATE = 115200;

        /// <summary>
        /// Discovery timeout
        /// </summary>
        public const int DISCOVERY_TIMEOUT_MS = 30000;

        #endregion


        #region Local private types

        /// <summary>
        /// Holder class for device data
        /// </summary>
        private class DeviceData
        {
            /// <summary>
            /// Handle that callers pass to the Send_ methods. GetDeviceData finds this holder by
            /// comparing it with == against the entry it is given.
            /// </summary>
            public DeviceEntry Device;

            /// <summary>
            /// Port opened during discovery. PrepareToSend creates one from Device.SerialPortName
            /// when this is null, but it does not open it.
            /// </summary>
            public SerialPort SerialPort;

            /// <summary>
            /// Lock for serial port operation
            /// </summary>
            public object SerialPortLock = new object();


            /// <summary>
            /// Bootloader version
            /// </summary>
            public byte BootloaderVersion;


            /// <summary>
            /// Supported commands
            /// </summary>
            public List<byte> SupportedCommands = new List<byte>();


            /// <summary>
            /// Chip id
            /// </summary>
            public byte[] ChipID;


            /// <summary>
            /// Collection of sectors supported by device chip id
            /// </summary>
            public List<MappingSector> SectorList;


            /// <summary>
            /// Keep-Alive thread for this device
            /// </summary>
            public Thread KeepAliveThread;


            /// <summary>
            /// Holder class for device
            /// </summary>
            /// <param name="device"></param>
            public DeviceData(DeviceEntry device)
            {
                // The other members stay at their defaults until GET and GET_ID fill them, so
                // SupportedCommands starts empty and ChipID and SectorList start null.
                Device = device;
            }
        }


        /// <summary>
        /// Representation class of interanl chip flash sector
        /// </summary>
        /// <remarks>Read-only access to all members</remarks>
        internal class MappingSector
        {
            /// <summary>
            /// Sector name
            /// </summary>
            public string Name { get; }


            /// <summary>
            /// Type of mapping sector
            /// </summary>
            public SectorType Type { get; }


            /// <summary>
            /// Sector start addres
            /// </summary>
            public uint StartAddress { get; }


            /// <summary>
            /// Sector size in bytes
            /// </summary>
            public uint SectorSize { get; }


            /// <summary>
            /// End address of sector
            /// </summary>
            public uint EndAddress { get { return StartAddress + SectorSize; } }


            /// <summary>
            /// Mode of sector (Read, write, erase ...)
            /// </summary>
            public SectorMode Mode { get; }


            /// <summary>
            /// Index number of this sector
            /// </summary>
            public uint SectorIndex { get; }


            /// <summary>
            /// Creates new instance of mapping sector
            /// </summary>
            /// <param name="name">Name</param>
            /// <param name="type">Type of sector</param>
            /// <param name="startAddress">Start address</param>
            /// <param name="size">Sector size</param>
            /// <param name="mode">Sector mode (read, write, erase...)</param>
            /// <param name="sectorIndex">Index of this sector in global list</param>
            public MappingSector(string name, SectorType type, uint startAddress, uint size, SectorMode mode, uint sectorIndex)
            {
                // Values are set only here, so a sector never changes after
                // ParseSectorsListFromDescription builds it. EndAddress is computed from
                // StartAddress and SectorSize and points one past the last byte.
                this.Name = name;
                this.Type = type;
                this.StartAddress = startAddress;
                this.SectorSize = size;
                this.Mode = mode;
                // SectorIndex counts from 0 within the descriptor group that produced the sector,
                // so in a map built from two groups it restarts at 0. GetSectorsIndexList uses the
                // position in the list instead.
                this.SectorIndex = sectorIndex;
            }


            /// <summary>
            /// Returns instance of this class as single string
            /// </summary>
            /// <returns>String containing all values of this class</returns>
            public override string ToString()
            {
                // The start address is printed as eight hex digits, for example 0x08004000 for the
                // second 16 KB sector of the built-in maps.
                return "Mapping sector = [" +
                        "Name: " + Name +
                        ", Type: " + Type.ToString() +
                        ", Index: " + SectorIndex.ToString() +
                        ", Start address: 0x" + StartAddress.ToString("X8") +
                        ", Size: " + SectorSize.ToString() +
                        ", Mode: " + Mode.ToString() +
                        "]";
            }


            /// <summary>
            /// Options of sector
            /// </summary>
            [Flags]
            public enum SectorMode
            {
                /// <summary>
                /// Flags. The parser sets Read alone for 'a', Read|Write for 'e', Read|Erase for
                /// 'c' and all three for 'g'. NoAccess remains when a descriptor has none of those
                /// letters.
                /// </summary>
                NoAccess = 0,
                Read = 1,
                Write = 2,
                Erase = 4,
            }


            /// <summary>
            /// Type of mapping sector
            /// </summary>
            public enum SectorType
            {
                /// <summary>
                /// Chosen by GetSectorType from the name before the first '/' of a descriptor.
                /// Every sector built from one descriptor shares the same type.
                /// </summary>
                InternalFlash = 0,
                OptionBytes = 1,
                OTP = 2,
                DeviceFeature = 3,
                Other = 4,
            }
        }


        /// <summary>
        /// For holding informations about supported chip
        /// </summary>
        private class ChipData
        {
            /// <summary>
            /// Compared byte for byte with SequenceEqual against the ID read by GET_ID, so the
            /// reply must also have the same length to match.
            /// </summary>
            public byte[] ChipID;

            public List<MappingSector> SectorList;

            public ChipData(byte[] chipId, string descriptor)
            {
                this.ChipID = chipId;
                // Parsing runs in the constructor. A malformed descriptor in SupportedChipsList
                // therefore throws while the static list is built, which surfaces as a
                // TypeInitializationException on first use of the class.
                this.SectorList = ParseSectorsListFromDescription(descriptor);
            }
        }

        /// <summary>
        /// For holding informations about found device
        /// Internal use only
        /// </summary>
        private class FindPortData
        {
            /// <summary>
            /// Created by GetSerialPort. The discovery methods open it and then either hand it to
            /// LookForDevice_AddDevice or close it.
            /// </summary>
            public SerialPort Port;
            /// <summary>
            /// Set by the first ACK byte read from the port. After that, input is discarded and
            /// only a NACK is looked for.
            /// </summary>
            public bool DeviceFound;
            /// <summary>
            /// Set by a NACK that arrives after DeviceFound, which ends the wait for this port.
            /// </summary>
            public bool DeviceConfirmed;
        }

        #endregion


        #region Public types

        /// <summary>
        /// Available usart commands
        /// </summary>
        public enum CommandCodes : byte
        {
            /// <summary>
            /// Each code goes on the wire as the byte followed by its bitwise complement, built by
            /// CmdToArray. Within this class only GET, GET_ID, GO, READ_MEM, WRITE_MEM and ERASE
            /// are sent. The other codes name values the device may list in its GET reply.
            /// </summary>
            GET = 0x00,
            GET_VERSION = 0x01,
            GET_ID = 0x02,
            READ_MEM = 0x11,
            GO = 0x21,
            WRITE_MEM = 0x31,
            ERASE = 0x43,
            ERASE_EXT = 0x44,
            WRITE_PROTECT = 0x63,
            WRITE_UNPROTECT = 0x73,
            READOUT_PROTECT = 0x82,
            READOUT_UNPROTECT = 0x92,
        }


       
        /// <summary>
        /// Standard return codes
        /// </summary>
        public enum ReturnCodes : byte
        {
            /// <summary>
            /// Only a byte equal to ACK counts as success. Any other byte, NACK included, either
            /// adds to the error count or ends the exchange with CMD_ERROR or false.
            /// </summary>
            ACK = 0x79,
            NACK = 0x1F,
        }

        /// <summary>
        /// Return codes for all commands
        /// </summary>
        public enum UsartCmdCode : int
        {
            /// <summary>
            /// Returned when the command byte is missing from DeviceData.SupportedCommands, which
            /// stays empty until a GET succeeds.
            /// </summary>
            CMD_UNSUPPORTED = -1,
            CMD_OK = 0,
            /// <summary>
            /// Default result of every Send_ method. It is also returned when no DeviceData matches
            /// the entry or when the retry limit runs out.
            /// </summary>
            CMD_ERROR = 1,
        }





        #endregion


        #region Private members variables

        /// <summary>
        /// Lock object for thread syncronization
        /// </summary>
        private object m_ListsLock = new object();


        /// <summary>
        /// Collection of device datas
        /// </summary>
        private List<DeviceData> m_DeviceDataList = new List<DeviceData>();

        /// <summary>
        /// Task tread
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

        /// <summary>
        /// Called when device is disconnected
        /// </summary>
        public event UsartFirmwareEvents.UsartService_DeviceDisconnected OnDeviceDisconnected;

        #endregion


        #region Singleton

        /// <summary>
        /// Singleton lazy pattern
        /// </summary>
        private static readonly Lazy<UsartFirmwareService> s_Instance = new Lazy<UsartFirmwareService>(() => new UsartFirmwareService());


        /// <summary>
        /// Singleton instance
        /// </summary>
        public static UsartFirmwareService Instance
        {
            // The first access builds the single instance through Lazy, whose default mode lets
            // only one thread run the factory even when several threads ask at once.
            get
            {
                return s_Instance.Value;
            }
        }

        #endregion


        #region Private static

        /// <summary>
        /// Converts string to sector type
        /// </summary>
        /// <param name="sectorName">Sector name to convert</param>
        /// <returns>Enum value of sector</returns>
        private static MappingSector.SectorType GetSectorType(string sectorName)
        {
            // Exact, case-sensitive match on the trimmed name. Any other text, including an empty
            // name, yields Other.
            var sectorType = MappingSector.SectorType.Other;

            switch (sectorName)
            {
                case "Flash":
                case "Internal":
                case "Internal Flash":
                    sectorType = MappingSector.SectorType.InternalFlash;
                    break;
                case "Option Bytes":
                    sectorType = MappingSector.SectorType.OptionBytes;
                    break;
                case "OTP":
                case "OTP Memory":
                case "OTP Area":
                    sectorType = MappingSector.SectorType.OTP;
                    break;
                case "Device Feature":
                    sectorType = MappingSector.SectorType.DeviceFeature;
                    break;
            }

            return sectorType;
        }


        /// <summary>
        /// Parse and gerenerates list of sectors from descriptor
        /// </summary>
        /// <param name="mappingDescription">String mapping of sectors</param>
        /// <returns>List of supported sectors</returns>
        internal static List<MappingSector> ParseSectorsListFromDescription(string mappingDescription)
        {
            // Stays null unless at least one address/descriptor couple is present. A description
            // such as "@Flash" with no '/' therefore returns null rather than an empty list.
            List<MappingSector> resultList = null; // List of sectors

            // The first field is the name, and the rest alternate between a start address and its
            // sector descriptors. The built-in "@Flash   /0x08000000/04*016Ka,..." splits into
            // three fields.
            string[] sectorsArray = mappingDescription.Split('/');

            // An odd number of fields after the name means an address without its descriptor list.
            // Three fields pass this check; four throw.
            if ((sectorsArray.Length - 1) % 2 != 0)
            {
                throw new Exception("Wrong mapping description");
            }

            // '@' becomes a space and Trim removes it along with the padding, so "@Flash   "
            // becomes "Flash", which GetSectorType maps to InternalFlash.
            string sectorName = sectorsArray[0].Replace('@', ' ').Trim();

            var sectorType = GetSectorType(sectorName);



            // Each couple is one start address plus its comma-separated groups, so a name and one
            // couple give 3 fields and a single pass.
            int numOfCouples = (sectorsArray.Length - 1) / 2; // Minus first element of array

            for (int i = 0; i < numOfCouples; i++)
            {
                int startAddressIndex = 1 + 2 * i;
                int numPagesIndex = startAddressIndex + 1;

                // Convert.ToUInt32 with base 16 accepts the 0x prefix, so "0x08000000" yields
                // 0x08000000. startAddress then advances by each sector's size across all groups
                // of this couple.
                uint startAddress = Convert.ToUInt32(sectorsArray[startAddressIndex], 16);
                string[] addressDescriptor = sectorsArray[numPagesIndex].Split(',');

                foreach (string descriptor in addressDescriptor)
                {
                    // Each group has the form count*sizeUnitMode; for example, "04*016Ka" splits
                    // into "04" and "016Ka". Anything other than exactly one '*' throws.
                    string[] sizeMode = descriptor.Split('*');

                    if (sizeMode.Length != 2)
                    {
                        throw new Exception("Wrong sector description");
                    }

                    // int.Parse accepts leading zeros, so "04" gives 4 sectors.
                    int count = int.Parse(sizeMode[0]);

                    int sizeDescIndex = 0;

                    uint size = 0;
                    // Re-parses the growing digit prefix at each step, so "016Ka" gives 0, then 1,
                    // then 16, and stops at 'K' with sizeDescIndex at 3.
                    while (Char.IsDigit(sizeMode[1][sizeDescIndex]))
                    {
                        size = uint.Parse(sizeMode[1].Substring(0, sizeDescIndex + 1));
                        sizeDescIndex++;
                    }

                    MappingSector.SectorMode sectorMode = MappingSector.SectorMode.NoAccess;
                    // The remaining letters are read in order. Unit letters scale the size and
                    // mode letters replace the mode, so the last mode letter wins and unlisted
                    // letters are skipped.
                    while (sizeDescIndex < sizeMode[1].Length)
                    {
                        switch (sizeMode[1][sizeDescIndex])
                        {
                            case 'b':
                            case 'd':
                            case 'f': // Byte
                                break;
                            case 'K': // Kilobyte
                                // "016K" becomes 16 * 1024 = 16384 bytes, which is 0x4000.
                                size *= 1024;
                                break;
                            case 'M': // Megabyte
                                size *= 1024 * 1024; // Ehm... should'nt bappen
                                break;

                            // modes
                            case 'a':
                                // 'a' in "016Ka" makes the sector read-only; the first five
                                // sectors of each built-in group use it.
                                sectorMode = MappingSector.SectorMode.Read;
                                break;
                            case 'e':
                                sectorMode = MappingSector.SectorMode.Read | MappingSector.SectorMode.Write;
                                break;
                            case 'c':
                                sectorMode = MappingSector.SectorMode.Read | MappingSector.SectorMode.Erase;
                                break;
                            case 'g':
                                // 'g' in "128Kg" allows read, write and erase; the seven 128 KB
                                // sectors of each built-in group get this mode.
                                sectorMode = MappingSector.SectorMode.Read | MappingSector.SectorMode.Write | MappingSector.SectorMode.Erase;
                                break;
                        }
                        sizeDescIndex++;
                    }

                    // Lazy alloc
                    if (resultList == null)
                    {
                        // Capacity comes from the first group's count only; later groups grow the
                        // list as needed.
                        resultList = new List<MappingSector>(count);
                    }

                    // Construct and push new item into collection
                    for (uint sector = 0; sector < count; sector++)
                    {
                        // Sectors are laid end to end. For "04*016Ka" at 0x08000000 they start at
                        // 0x08000000, 0x08004000, 0x08008000 and 0x0800C000, and the next group
                        // continues at 0x08010000. A count of 0 adds nothing.
                        resultList.Add(new MappingSector(sectorName, sectorType, startAddress, size, sectorMode, sector));
                        startAddress += size;
                    }

                }
            }

            return resultList;
        }

        /// <summary>
        /// Gets list of supported sectors for chip from list of supported chip, gererated at program startup
        /// </summary>
        private static List<MappingSector> GetSectorListForChip(byte[] chipId)
        {
            List<MappingSector> resultList = null;

            // Linear scan in list order. The first ChipData whose ID matches returns its
            // SectorList itself, so every device with that chip shares one list instance. With no
            // match the result stays null.
            foreach (var chipData in SupportedChipsList)
            {
                // Two built-in entries. The first descriptor repeats the 16/64/128 KB pattern
                // twice, giving 24 sectors with the second run starting at 0x08100000. The second
                // descriptor gives 12 sectors that end at that address.
                if (chipData.ChipID.SequenceEqual(chipId))
                {
                    resultList = chipData.SectorList;
                    break;
                }
            }

            return resultList;
        }


        /// <summary>
        /// List of supported chips
        /// Populated at program startup
        /// </summary>
        private static readonly List<ChipData> SupportedChipsList = new List<ChipData>()
        {
            new ChipData(new byte[]{0x4, 0x19},"@Flash   /0x08000000/04*016Ka,01*064Ka,07*128Kg,04*016Ka,01*064Ka,07*128Kg"),

            new ChipData(new byte[]{0x4, 0x23},"@Flash   /0x08000000/04*016Ka,01*064Ka,07*128Kg"),
        };



        #endregion


        #region Private static method

        /// <summary>
        /// Converts byte array to string of bytes
        /// </summary>
        /// <param name="array">Byte array to convert</param>
        /// <returns>String of byte array</returns>
        public static string ByteArrayToString(byte[] array)
        {
            // Each byte becomes a backslash followed by two uppercase hex digits, so {0x0A, 0xFF}
            // gives "\0A\FF". An empty array gives an empty string.
            StringBuilder stringBuilder = array.Aggregate(new StringBuilder(32), (sb, b) => sb.Append("\\").Append(b.ToString("X2")));
            return stringBuilder.ToString();
        }


        /// <summary>
        /// Converts command code to array of bytes
        /// </summary>
        /// <param name="command">Command to convert</param>
        /// <returns>Command converted to byte sequence</returns>
        private static byte[] CmdToArray(CommandCodes command)
        {
            byte cmd = ((byte)command);

            // Sends the command byte and then its complement, so GET 0x00 goes out as 0x00 0xFF
            // and GET_ID 0x02 as 0x02 0xFD. The two bytes always XOR to 0xFF.
            return new byte[] { cmd, (byte)(~cmd) };
        }

        #endregion


        #region Private local methods



        /// <summary>
        /// Clears all device lists and closes their ports
        /// </summary>
        private void LookForDevice_ClearLists()
        {

            // Holding m_ListsLock keeps DisconnectDevice and LookForDevice_AddDevice from changing
            // the lists during this sweep.
            lock (m_ListsLock)
            {
                //  Clear all
                ConnectedDevices.Clear();

                if (m_DeviceDataList.Count > 0)
                {
                    foreach (DeviceData deviceData in m_DeviceDataList)
                    {
                        // Keep-alive threads are stopped first so none starts another poll on a
                        // port being closed. Taking SerialPortLock then waits for any exchange
                        // already in progress.
                        deviceData.KeepAliveThread?.Abort();

                        lock (deviceData.SerialPortLock)
                        {
                            deviceData.SerialPort.Close();
                        }
                    }

                    // After this, GetDeviceData returns null for every old entry, so Send_ calls
                    // on them return CMD_ERROR.
                    m_DeviceDataList.Clear();
                }
            }

        }


        /// <summary>
        /// Returns an instance new instance of serial port
        /// </summary>
        /// <param name="portName">Name of port</param>
        /// <returns>SerialPort object</returns>
        private SerialPort GetSerialPort(string portName)
        {
            SerialPort port = null;
            try
            {
                // Only constructs the object; the port stays closed until a discovery method opens
                // it. Any construction error is swallowed and reported as null.
                port = new SerialPort(portName, DEFAULT_BAUDRATE, Parity.Even);
            }
            catch
            {
                // Da nothing
            }

            return port;
        }

        /// <summary>
        /// Gets device data for device entry
        /// </summary>
        /// <param name="device">DeviceEntry object</param>
        /// <returns>DeviceData holder</returns>
        private DeviceData GetDeviceData(DeviceEntry device)
        {
            // Linear search done without taking m_ListsLock. Returns null when the entry was never
            // added or has since been disconnected.
            return m_DeviceDataList.Find(x => x.Device == device);
        }


        /// <summary>
        /// Checks if command si supported by provied device data
        /// </summary>
        /// <param name="deviceData">DeviceData to check</param>
        /// <param name="command">Command value to check</param>
        /// <returns>True if command is supported, fasle otherwise</returns>
        /// <remarks>This does not check if device is valid connected device !</remarks>
        private bool IsCmdSupported(DeviceData deviceData, CommandCodes command)
        {
            if (deviceData == null)
            {
                return false;
            }
            // SupportedCommands holds the list from the last successful GET. Before that, every
            // command checked here is reported as unsupported.
            return deviceData.SupportedCommands.Exists(b => b == (byte)command);
        }


        /// <summary>
        /// Checks validation of device datam checks serial port and clears input buffer
        /// </summary>
        /// <param name="devData">Device data to check</param>
        /// <returns>True if data are valid and device can send data, false otherwise</returns>
        private bool PrepareToSend(DeviceData devData)
        {
            bool result = false; // Assume when error

            if (devData != null)
            {
                // A missing port object is recreated from the entry's port name. It is not opened
                // here, so a closed port still fails at the first read or write.
                if (devData.SerialPort == null)
                {
                    devData.SerialPort = GetSerialPort(devData.Device.SerialPortName);
                }

                if (devData.SerialPort != null)
                {
                    // Resets the timeout to 500 ms for every command, which also undoes the 10 s
                    // set by the erase commands. Stale input is discarded so the next ReadByte
                    // sees only the reply to this command.
                    devData.SerialPort.ReadTimeout = 500;
                    devData.SerialPort.DiscardInBuffer();

                    result = true;
                }
            }

            return result;
        }


        /// <summary>
        /// Gets checksum of collection
        /// </summary>
        /// <param name="initCrc">Inital value of CRC</param>
        /// <param name="data">Collection to count CRC from</param>
        /// <param name="offset">Start of counting</param>
        /// <param name="length">Num of bytes in CRC</param>
        /// <returns>CRC value of provided collection</returns>
        private byte GetCRC(byte initCrc, byte[] data, int offset, int length)
        {
            byte crc = initCrc;
            // XORs each byte starting at offset for as long as the index is below length. Every
            // call in this class passes offset 0, so length acts as the byte count; for example,
            // 0x08 0x00 0x00 0x00 gives 0x08.
            for (int i = offset; i < length; i++)
            {
                crc ^= data[i];
            }
            return crc;
        }


        /// <summary>
        /// Gets checksum value of collection
        /// </summary>
        /// <param name="data">Collection to count CRC</param>
        /// <param name="offset">Start of counting</param>
        /// <param name="length">Num of bytes in CRC</param>
        /// <returns>CRC value of collctionc</returns>
        private byte GetCRC(byte[] data, int offset, int length)
        {
            // Starting from 0 leaves a single byte unchanged, so a one-byte array returns that
            // byte.
            return GetCRC(0, data, offset, length);
        }


        /// <summary>
        /// Gets checksum value of collection
        /// </summary>
        /// <param name="data">Collection to count CRC</param>
        /// <returns>CRC value of collctionc</returns>
        private byte GetCRC(byte[] data)
        {
            return GetCRC(data, 0, data.Length);
        }

        #endregion


        #region Public interface

        /// <summary>
        /// Disconnects specific device
        /// </summary>
        /// <param name="device">Device to disconnect</param>
        public bool DisconnectDevice(DeviceEntry device)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            var result = false;


            // The Contains check runs outside m_ListsLock. A device that never reached
            // ConnectedDevices because its GET failed returns false here.
            if (ConnectedDevices.Contains(device))
            {
                var deviceData = GetDeviceData(device);

                if (deviceData != null)
                {
                    lock (m_ListsLock)
                    {
                        // When the keep-alive thread disconnects its own device after too many
                        // failed polls, it must not abort itself. The abort is skipped for the
                        // calling thread, which then ends by returning from its loop.
                        if (Thread.CurrentThread != deviceData.KeepAliveThread)
                        {
                            deviceData.KeepAliveThread?.Abort();
                        }

                        lock (deviceData.SerialPortLock)
                        {
                            deviceData.SerialPort.Close();
                        }

                        // Removing the holder makes GetDeviceData return null, so later Send_
                        // calls with this entry return CMD_ERROR.
                        m_DeviceDataList.Remove(deviceData);
                        ConnectedDevices.Remove(device);
                        result = true;
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Disconnects all devices
        /// </summary>
        public void DisconnectAllDevices()
        {
            // The same teardown that each discovery runs first: keep-alive threads are stopped,
            // ports closed and both lists emptied.
            LookForDevice_ClearLists();
        }



        /// <summary>
        /// Internal method for adding device
        /// </summary>
        /// <param name="vid">Vendor ID of device</param>
        /// <param name="pid">Product ID of device</param>
        /// <param name="portData">Port details</param>
        private void LookForDevice_AddDevice(UInt16 vid, UInt16 pid, FindPortData portData)
        {
            // The entry takes its port name from the already open port. The vid and pid values are
            // only stored; port-name discovery passes 0 for both.
            DeviceEntry device = new DeviceEntry(vid, pid, portData.Port.PortName);
            DeviceData devData = new DeviceData(device);
            devData.SerialPort = portData.Port;

            lock (m_ListsLock)
            {
                // The holder must be listed before the GET below, because Send_GetCommand finds it
                // through GetDeviceData.
                m_DeviceDataList.Add(devData);
            }

            // GET fills SupportedCommands and the bootloader version, and only on success is the
            // device published in ConnectedDevices. A read timeout inside GET is not caught here
            // and propagates as an exception.
            if (Send_GetCommand(device) == UsartCmdCode.CMD_OK)
            {
                lock (m_ListsLock)
                {
                    ConnectedDevices.Add(device);
                }

                byte[] buffer;
                // GET_ID fills ChipID and the sector map that GetSectorsIndexList later needs for
                // erasing. It must follow GET, which supplies the command list it checks.
                var result = Send_GetIDCommand(device, out buffer);



                // One low-priority thread per device polls GET_ID once a second. A success resets
                // the failure count, and a failed or throwing poll, such as a read timeout, adds
                // one.
                devData.KeepAliveThread = new Thread(() =>
                {
                    Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                    Thread.CurrentThread.Name = "KeepAlive_" + devData.SerialPort.PortName + "_T";
                    int errCounter = 0;
                    // Five failures in a row end the loop; a single success in between restarts
                    // the count.
                    while (errCounter < MAX_ERRORS_COUNT)
                    {
                        Thread.Sleep(1000);
                        try
                        {
                            byte[] buf;
                            if (Send_GetIDCommand(device, out buf) == UsartCmdCode.CMD_OK)
                            {
                                errCounter = 0;
                            }
                            else
                            {
                                errCounter++;
                            }
                        }
                        catch(Exception)
                        {
                            errCounter++;
                        }
                    }

                    if (errCounter >= MAX_ERRORS_COUNT)
                    {
                        // Subscribers hear of the loss before DisconnectDevice closes the port and
                        // drops the device from both lists.
                        OnDeviceDisconnected?.Invoke(device);
                        DisconnectDevice(device);
                    }

                });
                // Started only after the entry is in both lists, so its first poll finds the
                // holder.
                devData.KeepAliveThread.Start();
            }
            else
            {
                lock (m_ListsLock)
                {
                    // A port that answered discovery but not GET is dropped from the holder list
                    // and never appears in ConnectedDevices.
                    m_DeviceDataList.Remove(devData);
                }
            }
        }

        /// <summary>
        /// Looks for device on specific serial port
        /// </summary>
        /// <param name="portName">Name of port to look on</param>
        public void LookForDevices(string portName)
        {
            // LookingForDevices is both the busy flag and the stop signal: another thread setting
            // it to false ends the waiting loops below.
            if (LookingForDevices)
            {
                throw new Exception("Already detecting devices");
            }

            LookingForDevices = true;

            // Clear all collections
            LookForDevice_ClearLists();


            FindPortData portData = new FindPortData();

            // Retries once a second until the port object can be created or the search is stopped.
            while (LookingForDevices && portData.Port == null)
            {
                portData.Port = GetSerialPort(portName);
                if (portData.Port == null)
                {
                    Thread.Sleep(1000);   // wait for port to come alive .... 
                }
            }

            // Reached only when the search was stopped while waiting. LookingForDevices is already
            // false then, and no event fires.
            if (portData.Port == null)
            {
                return;
            }

            // If opening fails, the busy flag is cleared before rethrowing so that a later search
            // can start.
            try
            {
                portData.Port.Open(); // Throws exception if port is not available
            }
            catch
            {
                LookingForDevices = false;
                throw;
            }

            byte[] buff = { DISCOVERY_BYTE };


            // No time limit applies: the loop runs until the port confirms or LookingForDevices is
            // cleared. Each pass writes one 0x7F and then drains whatever has arrived.
            while (!portData.DeviceConfirmed && LookingForDevices)
            {
                // Send data to port ... 
                portData.Port.Write(buff, 0, buff.Length);

                // Is there some 
                while (portData.Port.BytesToRead > 0)
                {
                    try
                    {
                        byte data = (byte)portData.Port.ReadByte();

                        // Two stages: bytes before the first ACK are ignored, and then bytes are
                        // ignored until a NACK. DiscardInBuffer drops anything queued behind the
                        // matching byte.
                        if (!portData.DeviceFound)
                        {
                            if (data == (byte)ReturnCodes.ACK)
                            {
                                portData.DeviceFound = true;
                                portData.Port.DiscardInBuffer();
                            }
                        }
                        else
                        {
                            if (data == (byte)ReturnCodes.NACK)
                            {
                                portData.DeviceConfirmed = true;
                                portData.Port.DiscardInBuffer();
                            }
                        }
                    }
                    catch
                    {
                        // Some shit happened -opens, closes, opens port quickly ...
                    }

                }

                // Gives the device time to answer before the next discovery byte.
                Thread.Sleep(DISCOVERY_REFRESH_RATE_MS);
            }


            // Only DeviceFound is tested, so a port that sent ACK but was stopped before its NACK
            // is still added.
            if (portData.DeviceFound)
            {
                LookForDevice_AddDevice(0, 0, portData);
            }
            else
            {
                // Port opened ...
                if (portData.Port.IsOpen)
                {
                    // A port that never answered is closed and not registered.
                    portData.Port.Close();
                }
            }

            // Cleared before the event so a handler can start a new search.
            LookingForDevices = false;

            // The count covers all of ConnectedDevices, which after ClearLists holds at most this
            // one port.
            OnDevicesFound?.Invoke(this, new DeviceFoundEventArgs(ConnectedDevices.Count));
        }



        /// <summary>
        /// Looks for specific devices
        /// </summary>
        /// <param name="vid">Vendor ID to look for</param>
        /// <param name="pid">Product ID to look for</param>
        public void LookForDevices(UInt16 vid, UInt16 pid)
        {
            // Same single-search rule as the port-name overload.
            if (LookingForDevices)
            {
                throw new Exception("Already detecting devices");
            }

            LookingForDevices = true;


            // Clear all collections
            LookForDevice_ClearLists();

            int loopCounter = 0;
            List<string> portNames;

            do
            {
                // Empty results wait a second and do not count. The loop ends after three
                // non-empty lookups, and portNames keeps only the last one. With no match the loop
                // runs until LookingForDevices is cleared, leaving portNames empty.
                portNames = Utility.GetPortNames(vid, pid);

                if (portNames.Count == 0)
                {
                    Thread.Sleep(1000);
                }
                else
                {
                    loopCounter++;
                }

            }
            while (LookingForDevices && loopCounter < 3);


            // Make enough place for port data
            FindPortData[] portDataArray = new FindPortData[portNames.Count];

            // Generate array and open ports
            for (int i = 0; i < portNames.Count; i++)
            {
                portDataArray[i] = new FindPortData();

                // Retrieve new instance of serial port from driver
                portDataArray[i].Port = GetSerialPort(portNames[i]);
                // Read timeout for the discovery reads; PrepareToSend sets the same 500 ms again
                // before each command.
                portDataArray[i].Port.ReadTimeout = 500;


                // Open port if not already opened
                if (!portDataArray[i].Port.IsOpen)
                {
                    // If one port fails to open, the ports already opened in this loop are closed
                    // and the search flag is cleared before rethrowing.
                    try
                    {
                        portDataArray[i].Port.Open(); // Throws exception if port is not available
                    }
                    catch
                    {
                        // Closes the ports opened before this one
                        foreach (FindPortData opened in portDataArray.Take(i))
                        {
                            opened.Port.Close();
                        }
                        LookingForDevices = false;
                        throw;
                    }

                    // Magic incantation to clear serial port buffers
                    if (portDataArray[i].Port.BytesToRead == 0)
                        if (portDataArray[i].Port.BytesToWrite == 0) ;
                    // Leftover bytes are dropped in both directions before discovery starts.
                    portDataArray[i].Port.DiscardInBuffer();
                    portDataArray[i].Port.DiscardOutBuffer();
                    portDataArray[i].Port.BaseStream.Flush();
                }
            }


            // initialization byte
            byte[] data = { DISCOVERY_BYTE };

            loopCounter = 0;
            // loopCounter is reused as a tally of confirmed ports. Each pass adds one per
            // confirmed port, so one confirmed port ends the loop after five more passes and two
            // end it after three (2, 4, 6). Until a port confirms, or when there are no ports,
            // only clearing LookingForDevices stops it.
            while (LookingForDevices && loopCounter < MAX_ERRORS_COUNT)
            {
                // Send data                
                Parallel.ForEach(portDataArray, portData =>
                {
                    // Ports are handled concurrently, one worker per port per pass. Several
                    // workers may add to the shared tally at once, hence Interlocked.
                    if (portData.DeviceConfirmed)
                    {                       
                        Interlocked.Increment(ref loopCounter);
                        return; // Continue foreach
                    }

                    // Same ACK-then-NACK handshake as the port-name search, run separately on each
                    // port.
                    portData.Port.Write(data, 0, data.Length);

                    while (portData.Port.BytesToRead > 0)
                    {
                        try
                        {
                            byte read = (byte)portData.Port.ReadByte();

                            if (!portData.DeviceFound)
                            {
                                if (read == (byte)ReturnCodes.ACK)
                                {
                                    portData.DeviceFound = true;
                                    portData.Port.DiscardInBuffer();
                                }
                            }
                            else
                            {
                                if (read == (byte)ReturnCodes.NACK)
                                {
                                    portData.DeviceConfirmed = true;
                                    portData.Port.DiscardInBuffer();
                                }
                            }
                        }
                        catch
                        {
                            // Some shit happened -opens, closes, opens port quickly ...
                        }

                    }
                });

                // Pause between passes, after all workers of the pass have finished.
                Thread.Sleep(DISCOVERY_REFRESH_RATE_MS);
            }

            // When the search was stopped, every port is closed and nothing is added. Otherwise
            // found ports are registered one by one, each running GET and GET_ID synchronously
            // before the next.
            if (LookingForDevices)
            { // Looking for devices isn't aborted

                foreach (FindPortData portData in portDataArray)
                {
                    if (portData.DeviceFound)
                    {
                        LookForDevice_AddDevice(vid, pid, portData);
                    }
                    else
                    {
                        if (portData.Port.IsOpen)
                        {
                            portData.Port.Close();
                        }
                    }
                }
            }
            else
            {
                foreach (FindPortData portData in portDataArray)
                {
                    if (portData.Port.IsOpen)
                    {
                        portData.Port.Close();
                    }
                }
            }

            LookingForDevices = false;

            // Raised after the flag is cleared, with the number of devices whose GET succeeded.
            OnDevicesFound?.Invoke(this, new DeviceFoundEventArgs(ConnectedDevices.Count));
        }


        /// <summary>
        /// Sends get command to device
        /// </summary>
        /// <param name="device"> device entry</param>
        /// <returns>Return code of usart command or error code.</returns>
        public UsartCmdCode Send_GetCommand(DeviceEntry device)
        {
            UsartCmdCode result = UsartCmdCode.CMD_ERROR;

            var deviceData = GetDeviceData(device);

            if (deviceData != null)
            {
                // Holding SerialPortLock keeps the keep-alive poll from interleaving its bytes
                // with this exchange.
                lock (deviceData.SerialPortLock)
                {
                    if (PrepareToSend(deviceData))
                    {
                        var port = deviceData.SerialPort;

                        int errCounter = 0;

                        byte[] sendBuffer = CmdToArray(CommandCodes.GET);

                        // Retry scheme shared by all commands: each byte other than ACK adds one
                        // error. If more input is waiting it is read next; otherwise the command
                        // is sent again. At five errors the method returns CMD_ERROR.
                        while (errCounter <= MAX_ERRORS_COUNT)
                        {
                            port.Write(sendBuffer, 0, sendBuffer.Length);

                            while (true)
                            {
                                if (errCounter >= MAX_ERRORS_COUNT)
                                {
                                    goto RETURN;
                                }

                                // ReadByte throws TimeoutException after the 500 ms set by
                                // PrepareToSend. That exception is not caught here and ends the
                                // method.
                                if (port.ReadByte() == (byte)ReturnCodes.ACK)
                                {
                                    // After ACK the reply is a count N, then N + 1 bytes (the
                                    // version and N command codes), then ACK. With N = 11,
                                    // dataLength is 12, one byte is the version, and the decrement
                                    // leaves 11 commands to read.
                                    int dataLength = port.ReadByte() + 1;
                                    byte bootloaderVersion = (byte)port.ReadByte();
                                    dataLength--;

                                    byte[] supportedCmds = new byte[dataLength];
                                    for (int i = 0; i < dataLength; i++)
                                    {
                                        byte cmd = (byte)port.ReadByte();
                                        supportedCmds[i] = cmd;
                                    }

                                    // A trailing byte other than ACK returns CMD_ERROR at once
                                    // without a retry, and the stored command list keeps its
                                    // previous contents.
                                    byte ackAddr = (byte)port.ReadByte();
                                    if (ackAddr == (byte)ReturnCodes.ACK)
                                    {
                                        deviceData.BootloaderVersion = bootloaderVersion;
                                        // The list is replaced rather than merged, so the latest
                                        // GET alone decides which commands the Send_ methods
                                        // accept.
                                        deviceData.SupportedCommands.Clear();
                                        deviceData.SupportedCommands.AddRange(supportedCmds);
                                        result = UsartCmdCode.CMD_OK;
                                        goto RETURN;
                                    }
                                    else
                                    {
                                        goto RETURN;
                                    }
                                }
                                else
                                {
                                    errCounter++;

                                    if (port.BytesToRead > 0)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        RETURN:

            return result;
        }


        /// <summary>
        /// Sends "Get ID" command to device
        /// </summary>
        /// <param name="device">device entry</param>
        /// <param name="id">Id of bootloader microchip</param>
        /// <returns>Return code of usart command or error code.</returns>
        public UsartCmdCode Send_GetIDCommand(DeviceEntry device, out byte[] id)
        {
            UsartCmdCode result = UsartCmdCode.CMD_ERROR;

            id = null; // Default - error

            var deviceData = GetDeviceData(device);

            if (deviceData != null)
            {
                // Requires GET_ID among the commands from the last GET; otherwise the result is
                // CMD_UNSUPPORTED and id stays null.
                if (IsCmdSupported(deviceData, CommandCodes.GET_ID))
                {
                    lock (deviceData.SerialPortLock)
                    {
                        if (PrepareToSend(deviceData))
                        {
                            var port = deviceData.SerialPort;

                            int errCounter = 0;

                            byte[] sendBuffer = CmdToArray(CommandCodes.GET_ID);

                            // At most five non-ACK bytes are tolerated before CMD_ERROR, with the
                            // command resent whenever the input runs dry.
                            while (errCounter < MAX_ERRORS_COUNT)
                            {
                                port.Write(sendBuffer, 0, sendBuffer.Length);

                                while (errCounter < MAX_ERRORS_COUNT)
                                {

                                    if (port.ReadByte() == (byte)ReturnCodes.ACK)
                                    {
                                        // The device sends N and then N + 1 ID bytes, so N = 1
                                        // gives a two-byte ID, the same length as both IDs in
                                        // SupportedChipsList.
                                        int dataLength = port.ReadByte() + 1;
                                        byte[] chipId = new byte[dataLength];
                                        for (int readBytes = 0; readBytes < dataLength; )
                                        {
                                            // Read may return fewer bytes than asked, so it loops
                                            // until the ID is complete. Each Read can still time
                                            // out and throw.
                                            readBytes += port.Read(chipId, readBytes, dataLength - readBytes);
                                        }

                                        byte ackAddr = (byte)port.ReadByte();
                                        if (ackAddr == (byte)ReturnCodes.ACK)
                                        {
                                            deviceData.ChipID = chipId;
                                            // An ID with no entry in SupportedChipsList leaves
                                            // SectorList null, and GetSectorsIndexList then
                                            // returns an empty list.
                                            deviceData.SectorList = GetSectorListForChip(chipId);
                                            id = chipId;
                                            result = UsartCmdCode.CMD_OK;
                                            goto RETURN;
                                        }
                                        else
                                        {
                                            goto RETURN;
                                        }
                                    }
                                    else
                                    {
                                        errCounter++;

                                        if (port.BytesToRead > 0)
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    result = UsartCmdCode.CMD_UNSUPPORTED;
                }
            }

        RETURN:

            return result;
        }


        /// <summary>
        /// Sends "Go command" to device
        /// </summary>
        /// <param name="device">device entry</param>
        /// <param name="startAddress">Address where is code of application</param>
        /// <returns>Return code of usart command or error code.</returns>
        public UsartCmdCode Send_GoCommand(DeviceEntry device, UInt32 startAddress)
        {
            // Address 0 is rejected before the device is contacted.
            if (startAddress == 0)
            {
                throw new ArgumentException("Start address must be greater than 0", nameof(startAddress));
            }

            UsartCmdCode result = UsartCmdCode.CMD_ERROR;

            var deviceData = GetDeviceData(device);

            if (deviceData != null)
            {
                if (IsCmdSupported(deviceData, CommandCodes.GO))
                {
                    lock (deviceData.SerialPortLock)
                    {
                        if (PrepareToSend(deviceData))
                        {
                            var port = deviceData.SerialPort;

                            int errCounter = 0;

                            byte[] sendBuffer = CmdToArray(CommandCodes.GO);

                            while (errCounter < MAX_ERRORS_COUNT)
                            {
                                port.Write(sendBuffer, 0, sendBuffer.Length);

                                while (errCounter < MAX_ERRORS_COUNT)
                                {

                                    if (port.ReadByte() == (byte)ReturnCodes.ACK)
                                    {
                                        // The address bytes are reversed after BitConverter, so on
                                        // a little-endian host 0x08000000 goes out most
                                        // significant byte first as 08 00 00 00.
                                        sendBuffer = BitConverter.GetBytes(startAddress).Reverse().ToArray();

                                        port.Write(sendBuffer, 0, sendBuffer.Length);
                                        // The checksum is the XOR of the four address bytes, 0x08
                                        // for the example above. GetCRC reads sendBuffer before
                                        // the new one-byte array replaces it.
                                        sendBuffer = new byte[] { GetCRC(sendBuffer) };
                                        port.Write(sendBuffer, 0, sendBuffer.Length);

                                        // Any answer other than ACK returns CMD_ERROR without
                                        // resending the command.
                                        byte ackAddr = (byte)port.ReadByte();
                                        if (ackAddr == (byte)ReturnCodes.ACK)
                                        {
                                            result = UsartCmdCode.CMD_OK;
                                            goto RETURN;
                                        }
                                        else
                                        {
                                            goto RETURN;
                                        }
                                    }
                                    else
                                    {
                                        errCounter++;

                                        if (port.BytesToRead > 0)
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    result = UsartCmdCode.CMD_UNSUPPORTED;
                }
            }

        RETURN:

            return result;
        }


        /// <summary>
        /// Resdas up to 256 bytes ofdata
        /// </summary>
        /// <param name="port">Port toi use to read</param>
        /// <param name="startAddress">StartAddressToReadFrom</param>
        /// <param name="bytesToRead">Bytes to read</param>
        /// <param name="readout">Collection of readen values</param>
        /// <returns>True if data were read, false otherwise</returns>
        private bool Send_ReadMemCommand_SingleCmd(SerialPort port, UInt32 startAddress, int bytesToRead, out byte[] readout)
        {

            // Callers pass a port already prepared by PrepareToSend and already hold its
            // SerialPortLock. This helper neither locks nor checks command support.
            if (port == null)
            {
                throw new ArgumentNullException(nameof(port));
            }


            if (startAddress == 0)
            {
                throw new ArgumentException("Start address must be greater than 0", nameof(startAddress));
            }

            // Send_ReadMemCommand passes only values from 1 to 256 here.
            if ((bytesToRead == 0) || (bytesToRead > 256))
            {
                throw new ArgumentOutOfRangeException(nameof(bytesToRead), bytesToRead, "Value must be in range 1-256");
            }



            bool result = false; // Assume error

            readout = null;

            int errCounter = 0;

            byte[] sendBuffer = CmdToArray(CommandCodes.READ_MEM);


            while (errCounter < MAX_ERRORS_COUNT)
            {
                port.Write(sendBuffer, 0, sendBuffer.Length);

                while (errCounter < MAX_ERRORS_COUNT)
                {
                    if (port.ReadByte() == (byte)ReturnCodes.ACK)
                    {
                        // Same most-significant-first address and XOR checksum as GO.
                        sendBuffer = BitConverter.GetBytes(startAddress).Reverse().ToArray();


                        port.Write(sendBuffer, 0, sendBuffer.Length);
                        sendBuffer = new byte[] { GetCRC(sendBuffer) };
                        port.Write(sendBuffer, 0, sendBuffer.Length);

                        byte ackAddr = (byte)port.ReadByte();

                        if (ackAddr == (byte)ReturnCodes.ACK)
                        {
                            // The device receives the count minus one followed by its complement:
                            // 256 bytes is sent as 0xFF then 0x00, and 16 bytes as 0x0F then 0xF0.
                            sendBuffer = new byte[] { (byte)(bytesToRead - 1) };
                            port.Write(sendBuffer, 0, sendBuffer.Length);

                            sendBuffer[0] = (byte)(~sendBuffer[0]);
                            port.Write(sendBuffer, 0, sendBuffer.Length);

                            // A non-ACK to the address or to the count returns false immediately.
                            // Only non-ACK answers to the command bytes themselves are retried in
                            // this helper.
                            ackAddr = (byte)port.ReadByte();


                            if (ackAddr == (byte)ReturnCodes.ACK)
                            {
                                ////////////// successfully opened ... now lets read bytes
                                sendBuffer = new byte[bytesToRead];

                                int readBytes = 0;
                                do
                                {
                                    // Read may deliver the block in pieces, so reading continues
                                    // until all bytesToRead bytes have arrived. A gap longer than
                                    // the read timeout throws.
                                    var read = port.Read(sendBuffer, readBytes, sendBuffer.Length - readBytes);
                                    readBytes += read;
                                }
                                while (readBytes != sendBuffer.Length); // For some reason sometimes does not read up to selected bytes count

                                readout = sendBuffer; 
                                result = true;
                            }
                            return result;
                        }
                        else
                        {
                            return result;
                        }
                    }
                    else
                    {
                        errCounter++;

                        if (port.BytesToRead > 0)
                        {
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }

            // Reached only after five non-ACK answers to the command bytes.
            return result;
        }



        /// <summary>
        /// Sends "ReadMem" command to device.
        /// </summary>
        /// <param name="device">Deveice entry</param>
        /// <param name="startAddress">StartAddressToReadFrom</param>
        /// <param name="bytesToRead">Number of bytes to read (Max 256)</param>
        /// <param name="readout">out Readed bytes</param>
        /// <returns>Return code of usart command or error code.</returns>
        public UsartCmdCode Send_ReadMemCommand(DeviceEntry device, UInt32 startAddress, int bytesToRead, out byte[] readout)
        {
            if (startAddress == 0)
            {
                throw new ArgumentException("Start address must be greater than 0", nameof(startAddress));
            }

            // No upper limit applies here, because the loop below splits larger reads into blocks.
            if (bytesToRead <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(bytesToRead), bytesToRead, "Value must be higher than 0");
            }

            UsartCmdCode result = UsartCmdCode.CMD_ERROR;

            readout = null;

            var deviceData = GetDeviceData(device);

            if (deviceData != null)
            {
                if (IsCmdSupported(deviceData, CommandCodes.READ_MEM))
                {
                    lock (deviceData.SerialPortLock)
                    {
                        if (PrepareToSend(deviceData))
                        {
                            var port = deviceData.SerialPort;

                            int errCounter = 0;

                            // Collects the blocks in order; it becomes readout only if every block
                            // succeeds.
                            List<byte> data = new List<byte>(bytesToRead);

                            // Reads in blocks of up to 256 bytes, advancing the address after each
                            // good block. A failed block is retried at the same address, and five
                            // failures in a row give up. 600 bytes from 0x08000000 are read as
                            // 256, 256 and 88 bytes.
                            while (bytesToRead > 0 && errCounter < MAX_ERRORS_COUNT)
                            {
                                int readNow = Math.Min(0x100, bytesToRead);
                                byte[] buffer;

                                if (Send_ReadMemCommand_SingleCmd(port, startAddress, readNow, out buffer))
                                {
                                    // Accepts the block only when it has the requested size;
                                    // otherwise it counts as a failure.
                                    if (buffer.Length == readNow)
                                    {
                                        data.AddRange(buffer);
                                        startAddress += (uint)readNow;
                                        bytesToRead -= readNow;
                                        errCounter = 0; // Clear erros
                                        // Skips the error increment below, which is reached only
                                        // by failed blocks.
                                        continue;
                                    }
                                }

                                errCounter++; // Increase error count
                            }

                            // On failure readout stays null, even when earlier blocks were read.
                            if (errCounter < MAX_ERRORS_COUNT)
                            {
                                readout = data.ToArray();
                                result = UsartCmdCode.CMD_OK;
                            }
                        }
                    }
                }
                else
                {
                    result = UsartCmdCode.CMD_UNSUPPORTED;
                }
            }

            return result;
        }


        /// <summary>
        /// Writes up to 256 bytes of data
        /// </summary>
        /// <param name="port"> Port  to use to write</param>
        /// <param name="startAddress"> Start address to write</param>
        /// <param name="block">Data to write</param>
        /// <returns>True if data were written, false otherwise</returns>
        private bool Send_WriteMemCommand_SingleCmd(SerialPort port, UInt32 startAddress, byte[] block)
        {
            if (port == null)
            {
                throw new ArgumentNullException(nameof(port));
            }


            if (startAddress == 0)
            {
                throw new ArgumentException("Start address must be greater than 0", nameof(startAddress));
            }

            // A null block throws when its Length is read, before any byte is sent.
            if ((block.Length == 0) || (block.Length > 256))
            {
                throw new ArgumentOutOfRangeException(nameof(block), block.Length, "Value must be in range 1-256");
            }

            // Size must be a multiple of 4. Send_WriteMemCommand pads its blocks with 0xFF to meet
            // this.
            if (block.Length % 4 != 0)
            {
                throw new ArgumentException("Block size must be multiple of 4", nameof(block));
            }


            bool result = false;

            int errCounter = 0;

            byte[] sendBuffer = CmdToArray(CommandCodes.WRITE_MEM);


            while (errCounter < MAX_ERRORS_COUNT)
            {
                port.Write(sendBuffer, 0, sendBuffer.Length);

                while (errCounter < MAX_ERRORS_COUNT)
                {
                    if (port.ReadByte() == (byte)ReturnCodes.ACK)
                    {
                        sendBuffer = BitConverter.GetBytes(startAddress).Reverse().ToArray();


                        port.Write(sendBuffer, 0, sendBuffer.Length);
                        sendBuffer = new byte[] { GetCRC(sendBuffer) };
                        port.Write(sendBuffer, 0, sendBuffer.Length);

                        byte ackAddr = (byte)port.ReadByte();

                        if (ackAddr == (byte)ReturnCodes.ACK)
                        {
                            // The one-byte checksum array is reused to carry the count byte,
                            // length minus one, so an 8-byte block sends 0x07.
                            sendBuffer[0] = (byte)((block.Length - 1));
                            port.Write(sendBuffer, 0, 1);


                            port.Write(block, 0, block.Length);

                            // The checksum is the count byte XOR every data byte; for an 8-byte
                            // block it is 0x07 ^ b0 ^ ... ^ b7.
                            byte checkSum = GetCRC(sendBuffer, 0, 1); // Init value is (NUM BYTES - 1)
                            checkSum = GetCRC(checkSum, block, 0, block.Length);
                            sendBuffer = new byte[] { checkSum };
                            port.Write(sendBuffer, 0, 1);

                            // Any answer other than ACK, after the address or after the data,
                            // returns false without resending; the caller decides on a retry.
                            ackAddr = (byte)port.ReadByte(); // we have ack?

                            if (ackAddr == (byte)ReturnCodes.ACK)
                            {
                                result = true;
                            }
                            return result;
                        }
                        else
                        {
                            return result;
                        }
                    }
                    else
                    {
                        errCounter++;

                        if (port.BytesToRead > 0)
                        {
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Sends "WriteMem" command to device.
        /// </summary>
        /// <param name="device">Deveice entry</param>
        /// <param name="startAddress">Start address to write to</param>
        /// <param name="data">Data to write</param>
        /// <returns>Return code of usart command or error code.</returns>
        public UsartCmdCode Send_WriteMemCommand(DeviceEntry device, UInt32 startAddress, byte[] data)
        {
            // Address 0 is refused before any lock is taken.
            if (startAddress == 0)
            {
                throw new ArgumentException("Start address must be greater than 0", nameof(startAddress));
            }

            UsartCmdCode result = UsartCmdCode.CMD_ERROR;


            var deviceData = GetDeviceData(device);

            if (deviceData != null)
            {
                if (IsCmdSupported(deviceData, CommandCodes.WRITE_MEM))
                {
                    lock (deviceData.SerialPortLock)
                    {
                        if (PrepareToSend(deviceData))
                        {
                            var port = deviceData.SerialPort;

                            int errCounter = 0;

                            int writenBytesCount = 0;

                            int lastProgress100 = 0;

                            // Writes in blocks of at most 256 bytes. A failed block is retried at
                            // the same address, and five failures in a row stop the write.
                            while (writenBytesCount < data.Length && errCounter < MAX_ERRORS_COUNT)
                            {
                                // 1001 bytes go out as 256, 256, 256 and 233 bytes, with the last
                                // block padded below.
                                int writenNow = Math.Min(0x100, data.Length - writenBytesCount);

                                var buffer = data.Skip(writenBytesCount).Take(writenNow).ToArray();

                                if (buffer.Length % 4 != 0)
                                {
                                    // Pads to the next multiple of 4 with 0xFF, so 233 bytes get 3
                                    // pad bytes and become 236.
                                    var pad = new byte[4 - buffer.Length % 4];

                                    for (int i = 0; i < pad.Length; i++)
                                    {
                                        pad[i] = 0xFF;
                                    }

                                    buffer = buffer.Concat(pad).ToArray();
                                }

                                if (Send_WriteMemCommand_SingleCmd(port, startAddress, buffer))
                                {
                                    // Counters advance by the padded length. After the 236-byte
                                    // block of the example the count is 1004, above 1001, which
                                    // ends the loop.
                                    startAddress += (uint)buffer.Length;
                                    writenBytesCount += buffer.Length;
                                    errCounter = 0; // Clear erros
                                }
                                else
                                {
                                    errCounter++; // Increase error count
                                }

                                if (OnFirmwareUpdateProgress != null)
                                {
                                    // Integer percent of bytes written, for example 100 * 256 /
                                    // 1001 = 25 after the first block. An event fires only when
                                    // the value changes, so a retried block reports nothing, and
                                    // the padded overshoot still gives 100.
                                    int progress100 = 100 * writenBytesCount / data.Length;
                                    if (progress100 != lastProgress100)
                                    {
                                        lastProgress100 = progress100;
                                        OnFirmwareUpdateProgress?.Invoke(this, new FirmwareUpdateProgressEventArgs(device, lastProgress100, "Writing program…", false));
                                    }
                                }
                            }

                            // Success means the loop ended because all bytes were written, not
                            // because of the error limit.
                            if (errCounter < MAX_ERRORS_COUNT)
                            {
                                result = UsartCmdCode.CMD_OK;
                            }
                            else
                            {
                                // Failure is reported here with the error flag set, and the caller
                                // then receives CMD_ERROR.
                                OnFirmwareUpdateProgress?.Invoke(this, new FirmwareUpdateProgressEventArgs(device, 100, "Programming failed", true));
                            }

                        }// Prepare to send
                    }// lock
                }// SUpported cmd
                else
                {
                    result = UsartCmdCode.CMD_UNSUPPORTED;
                }
            }


            return result;
        }



        /// <summary>
        /// Sends "Erase command" for specific pages to device
        /// </summary>
        /// <param name="device">device entry</param>
        /// <param name="pages">Multiple pages</param>
        /// <returns>Return code of usart command or error code.</returns>
        public UsartCmdCode Send_EraseMemCommand(DeviceEntry device, List<byte> pages)
        {
            if (pages == null)
            {
                throw new ArgumentNullException(nameof(pages));
            }

            // Page indices are bytes and the count goes out as count minus one in a single byte,
            // so 1 to 255 pages fit. An empty list, such as one from an unknown chip, throws here.
            if (pages.Count < 1 || pages.Count > 0xFF)
            {
                throw new ArgumentOutOfRangeException(nameof(pages), "Pages count must be in range 1-255");
            }

            UsartCmdCode result = UsartCmdCode.CMD_ERROR;

            var deviceData = GetDeviceData(device);

            if (deviceData != null)
            {
                if (IsCmdSupported(deviceData, CommandCodes.ERASE))
                {
                    lock (deviceData.SerialPortLock)
                    {
                        if (PrepareToSend(deviceData))
                        {

                            var port = deviceData.SerialPort;

                            // Raised to 10 s so the wait for the final ACK can outlast the erase.
                            // PrepareToSend restores 500 ms for the next command.
                            port.ReadTimeout = 10000; // Eeeees iiiiis toooo loooong

                            int errCounter = 0;

                            byte[] sendBuffer = CmdToArray(CommandCodes.ERASE);

                            while (errCounter < MAX_ERRORS_COUNT)
                            {
                                port.Write(sendBuffer, 0, sendBuffer.Length);

                                while (errCounter < MAX_ERRORS_COUNT)
                                {

                                    if (port.ReadByte() == (byte)ReturnCodes.ACK)
                                    {
                                        // Frame: count minus one, the page indices, then the XOR
                                        // of all of them. Erasing pages 0, 1 and 2 sends 02 00 01
                                        // 02 with checksum 0x02 ^ 0x00 ^ 0x01 ^ 0x02 = 0x01.
                                        sendBuffer = new byte[] { (byte)(pages.Count - 1) };
                                        var crc = GetCRC(sendBuffer);
                                        port.Write(sendBuffer, 0, sendBuffer.Length);


                                        sendBuffer = pages.ToArray();
                                        crc = GetCRC(crc, sendBuffer, 0, sendBuffer.Length);
                                        port.Write(sendBuffer, 0, sendBuffer.Length);

                                        sendBuffer = new byte[] { crc };
                                        port.Write(sendBuffer, 0, sendBuffer.Length);

                                        // Any answer other than ACK returns CMD_ERROR without
                                        // resending.
                                        byte ackAddr = (byte)port.ReadByte();
                                        if (ackAddr == (byte)ReturnCodes.ACK)
                                        {
                                            result = UsartCmdCode.CMD_OK;
                                            goto RETURN;
                                        }
                                        else
                                        {
                                            goto RETURN;
                                        }
                                    }
                                    else
                                    {
                                        errCounter++;

                                        if (port.BytesToRead > 0)
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    result = UsartCmdCode.CMD_UNSUPPORTED;
                }
            }

        RETURN:

            return result;
        }


        /// <summary>
        /// Sends ERASE and then a fixed two-byte request in place of a page list. It waits up to 10
        /// s for the ACK and follows the same retry rules as the page erase.
        /// </summary>
        public UsartCmdCode Send_MassEraseMemCommand(DeviceEntry device)
        {
            UsartCmdCode result = UsartCmdCode.CMD_ERROR;

            var deviceData = GetDeviceData(device);

            if (deviceData != null)
            {
                if (IsCmdSupported(deviceData, CommandCodes.ERASE))
                {
                    lock (deviceData.SerialPortLock)
                    {
                        if (PrepareToSend(deviceData))
                        {

                            var port = deviceData.SerialPort;

                            port.ReadTimeout = 10000; // Eeeees iiiiis toooo loooong

                            int errCounter = 0;

                            byte[] sendBuffer = CmdToArray(CommandCodes.ERASE);

                            while (errCounter < MAX_ERRORS_COUNT)
                            {
                                port.Write(sendBuffer, 0, sendBuffer.Length);

                                while (errCounter < MAX_ERRORS_COUNT)
                                {
                                    if (port.ReadByte() == (byte)ReturnCodes.ACK)
                                    {
                                        // These two bytes take the place of the count, page list
                                        // and checksum used by the page erase.
                                        sendBuffer = new byte[] { 0xFF, 0x00 };
                                        port.Write(sendBuffer, 0, sendBuffer.Length);

                                        byte ackAddr = (byte)port.ReadByte(); // We have ack?
                                        if (ackAddr == (byte)ReturnCodes.ACK)
                                        {
                                            result = UsartCmdCode.CMD_OK;
                                            goto RETURN;
                                        }
                                        else
                                        {
                                            goto RETURN;
                                        }
                                    }
                                    else
                                    {
                                        errCounter++;

                                        if (port.BytesToRead > 0)
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    result = UsartCmdCode.CMD_UNSUPPORTED;
                }
            }

        RETURN:

            return result;
        }


        #endregion


        #region Methos for burning firmware


        /// <summary>
        /// Check if there is thread for updating firmware
        /// </summary>
        public bool IsBusy { get { return m_TaskThread != null && m_TaskThread.IsAlive; } }

        /// <summary>
        /// Aborts task thread
        /// </summary>
        public void AbortTask()
        {
            // Only a thread that is still alive is aborted. UpdateFirmware calls this before
            // starting, so a new update replaces any running one.
            if (IsBusy)
            {
                m_TaskThread.Abort();
            }
        }

        /// <summary>
        /// Gets list ofsectors located between start and end
        /// </summary>
        /// <param name="device">Device to get sections from</param>
        /// <param name="start">Start of address</param>
        /// <param name="end">End of address (exclusive)</param>
        /// <returns>List of sector indices</returns>
        private List<byte> GetSectorsIndexList(DeviceEntry device, UInt32 start, UInt32 end)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            // Equal start and end are allowed and select no sector, since the overlap test below
            // needs start < end inside a sector.
            if (start > end)
            {
                throw new ArgumentException("Start address mu be lower than end address (Start < End)");
            }

            List<byte> resultList = new List<byte>();

            var deviceData = GetDeviceData(device);

            if (deviceData == null)
            {
                // An entry with no holder, such as one already disconnected, is refused here.
                throw new ArgumentNullException("devData");
            }

            if (deviceData.SectorList != null)
            {
                // Indices are sent as single bytes, so maps longer than 255 sectors are refused.
                if (deviceData.SectorList.Count > 255)
                {
                    throw new ArgumentOutOfRangeException();
                }
                for (int i = 0; i < deviceData.SectorList.Count; i++)
                {
                    MappingSector sector = deviceData.SectorList[i];

                    // Overlap test with exclusive ends. An element at 0x08000000 of 0x5000 bytes
                    // ends at 0x08005000 and selects sectors 0 and 1, while one ending exactly at
                    // 0x08004000 selects sector 0 only.
                    if (sector.StartAddress < end && sector.EndAddress > start)
                    {
                        // The position in SectorList is used as the page number, not
                        // MappingSector.SectorIndex, so in the 24-sector map the second 16 KB run
                        // is numbered 12 to 15.
                        resultList.Add((byte)i);
                    }
                }
            }

            // Empty when SectorList is null or no sector overlaps, which makes
            // Send_EraseMemCommand throw.
            return resultList;
        }

        /// <summary>
        /// Updates firmware of device
        /// </summary>
        /// <param name="deviceEntry">Device to update</param>
        /// <param name="filePath">DFU file containing firmware</param>
        public void UpdateFirmware(DeviceEntry deviceEntry, string filePath)
        {
            string fileExt = Path.GetExtension(filePath);
            // The extension test is case-sensitive and admits .bin and .dfu. Anything else is
            // reported at once with the error flag and a done event, without starting a thread.
            if (!fileExt.Equals(".bin") && !fileExt.Equals(".dfu"))
            {
                OnFirmwareUpdateProgress?.Invoke(this, new FirmwareUpdateProgressEventArgs(deviceEntry, 100, "Wrong file format", true));
                OnFirmwareUpdateDone?.Invoke(this, new FirmwareUpdateDoneEventArgs(deviceEntry));
                return;
            }
            // Any running update is aborted before m_TaskThread is replaced.
            AbortTask();

            // The work runs on its own thread, so this method returns immediately and results
            // arrive only through the events.
            m_TaskThread = new Thread(() => DoFirmwareUpdate(deviceEntry, filePath));
            m_TaskThread.Name = "FirmwareUpdate-Thread";
            m_TaskThread.Priority = ThreadPriority.AboveNormal;
            m_TaskThread.Start();
        }


        /// <summary>
        /// Programs only .dfu files. A .bin file, though admitted by UpdateFirmware, reaches the
        /// else branch below and is reported as "Wrong file format" without a done event.
        /// </summary>
        public void DoFirmwareUpdate(DeviceEntry deviceEntry, string filePath)
        {
            try
            {
                string fileExt = Path.GetExtension(filePath);
                if (fileExt.Equals(".dfu"))
                {
                    // DfuFile parses the whole file here. A parse error lands in the catch below
                    // and is reported through the progress event.
                    var dfuFile = new DfuFile(filePath);

                    // Held for the whole update so the keep-alive poll cannot send GET_ID between
                    // erase and write. The Send_ methods take the same lock again, which Monitor
                    // allows on the same thread. An unknown entry makes GetDeviceData return null,
                    // and the resulting exception is reported like any other.
                    lock (GetDeviceData(deviceEntry).SerialPortLock)
                    {

                        foreach (DfuImage dfuImage in dfuFile.DfuImagesList)
                        { // Program can contain multiple images
                            foreach (var element in dfuImage.ImageElementsList)
                            {
                                UsartFirmwareService.UsartCmdCode cmdState = UsartFirmwareService.UsartCmdCode.CMD_ERROR;

                                // Calculate end address for chip erase
                                uint endAddress = element.ElementAddress + (uint)element.ElementSize;

                                // Every sector overlapping the element's address range is erased
                                // in full, including any bytes in it that lie outside the element.
                                List<byte> sectorsList = GetSectorsIndexList(deviceEntry, element.ElementAddress, endAddress);

                                // Erase only ones and in one pass!!!!
                                cmdState = Send_EraseMemCommand(deviceEntry, sectorsList);

                                // Writing starts only after the erase is acknowledged. Each
                                // element is erased and written before the next one begins.
                                if (cmdState == UsartFirmwareService.UsartCmdCode.CMD_OK)
                                {
                                    cmdState = Send_WriteMemCommand(deviceEntry, element.ElementAddress, element.Data);
                                }

                                if (cmdState != UsartFirmwareService.UsartCmdCode.CMD_OK)
                                {
                                    // Any non-OK result skips all remaining elements. The message
                                    // reaches subscribers through the catch, without a done event.
                                    throw new Exception("Programming failed");
                                }
                            }
                        }
                    }//lock
                }
                else
                {
                    OnFirmwareUpdateProgress?.Invoke(this, new FirmwareUpdateProgressEventArgs(deviceEntry, 100, "Wrong file format", true));
                    return;
                }

                // Reached only after every element of every image was erased and written.
                OnFirmwareUpdateProgress?.Invoke(this, new FirmwareUpdateProgressEventArgs(deviceEntry, 100, "Programming complete", false));
                OnFirmwareUpdateDone?.Invoke(this, new FirmwareUpdateDoneEventArgs(deviceEntry));
            }
            catch (Exception ex)
            {
                // Every failure ends here as a progress event with the error flag and the
                // exception message, including the argument checks of GetSectorsIndexList and
                // Send_EraseMemCommand.
                OnFirmwareUpdateProgress?.Invoke(this, new FirmwareUpdateProgressEventArgs(deviceEntry, 100, ex.Message, true));
            }

        }

        #endregion
    }
}
