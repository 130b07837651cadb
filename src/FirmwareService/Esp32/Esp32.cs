/*
 * Builds and parses byte frames for the ESP serial bootloader command protocol. Each frame is an
 * 8-byte header (direction, command code, 16-bit payload length, 32-bit value) followed by a
 * payload. EspCommand.ToArray serialises a frame, and the byte-array constructor reads one back.
 * The static Get...Command factories lay out each command's payload as consecutive
 * BitConverter-encoded 32-bit words and wrap it in a RequestCommand. RequestCommand fills the
 * header value with the GetChecksum result for the three data-carrying commands and with zero for
 * all others. Callers pick a factory and then call ToArray to get the bytes to transmit.
 */
using System;
using System.Linq;

namespace FirmwareUpdater.FirmwareService.Esp32
{
    class Esp32
    {
        /// <summary>
        /// XOR-folds every byte into the starting value, so only the low byte can be nonzero, and
        /// an empty array yields 0xEF. Example: {0x01, 0x02} gives 0xEF ^ 0x01 = 0xEE, then 0xEE ^
        /// 0x02 = 0xEC.
        /// </summary>
        public static Int32 GetChecksum(Byte[] data)
        {
            int result = 0xEF; // ESP initial XOR salt
            foreach (byte dataByte in data)
            {
                result ^= dataByte;
            }
            return result;
        }
        /// <summary>
        /// One protocol frame. Direction, CommandCode, Value and Data are public fields, so callers
        /// can change them after construction, and ToArray serialises whatever they hold at that
        /// moment.
        /// </summary>
        public class EspCommand
        {
            public Directions Direction;
            public CommandCodes CommandCode;
            /// <summary>
            /// Header word stored at frame bytes 4–7. RequestCommand sets it to a checksum or zero;
            /// the outgoing base constructor leaves it at its default of zero.
            /// </summary>
            public Int32 Value;
            public Byte[] Data;

            /// <summary>
            /// Limits the payload to 65535 bytes because ToArray stores its length in a 16-bit
            /// field. A null array throws when its Length is read. The array reference is stored as
            /// given, not copied.
            /// </summary>
            public EspCommand(Directions direction, CommandCodes commandCode, Byte[] data)
            {
                if (data.Length > UInt16.MaxValue)
                {
                    throw new Exception($"Data size too big ({data.Length}). Max size: {UInt16.MaxValue}");
                }
                Direction = direction;
                CommandCode = commandCode;
                Data = data;
            }

            /// <summary>
            /// Parses a received frame. Bytes 0 and 1 are cast straight to the enums without
            /// checking that the values are defined. Bytes 4–7 become Value, and everything from
            /// offset 8 on becomes Data; the length field at bytes 2–3 is not read. Input shorter
            /// than 8 bytes throws from the indexing or from BitConverter.
            /// </summary>
            public EspCommand(Byte[] data)
            {
                Direction = (Directions) data[0];
                CommandCode = (CommandCodes) data[1];
                Value = BitConverter.ToInt32(data, 4);
                Data = data.Skip(8).Take(data.Length).ToArray();
            }

            /// <summary>
            /// Layout: [0] Direction, [1] CommandCode, [2–3] Data length as UInt16, [4–7] Value,
            /// then Data, with multi-byte fields in BitConverter's byte order. Example: the 36-byte
            /// SYNC payload yields a 44-byte frame whose length bytes are 0x24 0x00 on a
            /// little-endian machine.
            /// </summary>
            public Byte[] ToArray()
            {
                var result = new Byte[8 + Data.Length];
                result[0] = (Byte) Direction;
                result[1] = (Byte) CommandCode;
                var sizeBytes = BitConverter.GetBytes((UInt16) Data.Length);
                Array.Copy(sizeBytes, 0, result, 2, sizeBytes.Length);
                var valueBytes = BitConverter.GetBytes(Value);
                Array.Copy(valueBytes, 0, result, 4, valueBytes.Length);
                Array.Copy(Data, 0, result, 8, Data.Length);
                return result;
            }
        }

        /// <summary>
        /// Byte-sized command codes that ToArray writes to frame byte 1 and the parsing constructor
        /// reads back from it.
        /// </summary>
        public enum CommandCodes : byte
        {
            FLASH_BEGIN = 0x02,
            FLASH_DATA = 0x03,
            FLASH_END = 0x04,
            MEM_BEGIN = 0x05,
            MEM_END = 0x06,
            MEM_DATA = 0x07,
            SYNC = 0x08,
            WRITE_REG = 0x09,
            READ_REG = 0x0a,
            SPI_SET_PARAMS = 0x0B,
            SPI_ATTACH = 0x0D,
            CHANGE_BAUDRATE = 0x0F,
            FLASH_DEFL_BEGIN = 0x10,
            FLASH_DEFL_DATA = 0x11,
            FLASH_DEFL_END = 0x12,
            SPI_FLASH_MD5 = 0x13,
            ERASE_FLASH = 0xD0,
            ERASE_REGION = 0xD1,
            READ_FLASH = 0xD2,
            RUN_USER_CODE = 0xD3,
        }

        /// <summary>
        /// Written to frame byte 0 to mark a frame as a request or a response.
        /// </summary>
        public enum Directions : byte
        {
            Request = 0,
            Response = 1,
        }

        public enum EspErrorCodes : byte
        {
            ESP_OK = 0x00,
            ESP_BAD_DATA_LEN = 0xC0,
            ESP_BAD_DATA_CHECKSUM = 0xC1,
            ESP_BAD_BLOCKSIZE = 0xC2,
            ESP_INVALID_COMMAND = 0xC3,
            ESP_FAILED_SPI_OP = 0xC4,
            ESP_FAILED_SPI_UNLOCK = 0xC5,
            ESP_NOT_IN_FLASH_MODE = 0xC6,
            ESP_INFLATE_ERROR = 0xC7,
            ESP_NOT_ENOUGH_DATA = 0xC8,
            ESP_TOO_MUCH_DATA = 0xC9,
            ESP_CMD_NOT_IMPLEMENTED = 0xFF
        }

        /// <summary>
        /// Outgoing frame. Its constructor runs the base length check first, then chooses Value
        /// from the command code.
        /// </summary>
        public class RequestCommand : EspCommand
        {
            public RequestCommand(CommandCodes commandCode, Byte[] data)
                : base(Directions.Request, commandCode, data)
            {
                // For the three data commands, the payload starts with the 16-byte header built by
                // the Get...DataCommand factories, and Value is the checksum of only the bytes
                // after that header. Example: a 4-byte block {1,2,3,4} gives a 20-byte payload and
                // Value = 0xEF^1^2^3^4 = 0xEB.
                switch (commandCode)
                {
                    case CommandCodes.FLASH_DATA:
                    case CommandCodes.MEM_DATA:
                    case CommandCodes.FLASH_DEFL_DATA:
                        Value = GetChecksum(data.Skip(16).ToArray()); // data to write only, after the 16-byte header
                        break;
                    default:
                        Value = 0x0;
                        break;
                }

            }
        }

        /// <summary>
        /// Response-direction frame built from a code and a payload. Value stays zero because
        /// nothing here sets it.
        /// </summary>
        public class ResponseCommand : EspCommand
        {
            public ResponseCommand(CommandCodes commandCode, Byte[] data)
                : base(Directions.Response, commandCode, data)
            {
            }
        }

        /// <summary>
        /// The payload is 36 bytes: the four fixed leading bytes set below, followed by the
        /// remaining 32 bytes of 0x55.
        /// </summary>
        public static EspCommand GetSyncCommand()
        {
            var data = Enumerable.Repeat((Byte)0x55, 36).ToArray();
            data[0] = 0x07;
            data[1] = 0x07;
            data[2] = 0x12;
            data[3] = 0x20;

            return new RequestCommand(CommandCodes.SYNC, data);
        }
        /// <summary>
        /// The payload is four 32-bit words at offsets 0, 4, 8 and 12, in parameter order: erase
        /// size, packet count, packet size, flash offset.
        /// </summary>
        public static EspCommand GetFlashBeginCommand(Int32 sizeToErase, Int32 numberOfPackets, Int32 dataSizePerPacket, Int32 flashOffset)
        {
            const Int32 totalDataSize = 16;
            Byte[] data = new Byte[totalDataSize];
            Byte[] sizeBytes;
            int dataIdx = 0;
            sizeBytes = BitConverter.GetBytes(sizeToErase);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(numberOfPackets);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(dataSizePerPacket);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(flashOffset);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);

            return new RequestCommand(CommandCodes.FLASH_BEGIN, data);
        }
        /// <summary>
        /// The payload is one 32-bit word: 0 when reboot is true and 1 when it is false.
        /// </summary>
        public static EspCommand GetFlashEndCommand(Boolean reboot)
        {
            Byte[] data = BitConverter.GetBytes(reboot ? 0x00 : 0x01); // 32-bit word
            return new RequestCommand(CommandCodes.FLASH_END, data);
        }
        /// <summary>
        /// The payload is a 16-byte header (block length at 0, sequence number at 4, zeros at 8–15)
        /// followed by the block, which matches the offset at which RequestCommand starts its
        /// checksum. Example: a 1024-byte block gives a 1040-byte payload. The block may be at most
        /// 65519 bytes, or the base constructor throws.
        /// </summary>
        public static EspCommand GetFlashDataCommand(Byte[] dataToSend, Int32 sequenceNumber)
        {
            const Int32 totalDataSize = 16;
            Byte[] data = new Byte[totalDataSize + dataToSend.Length];
            Byte[] sizeBytes;
            int dataIdx = 0;
            sizeBytes = BitConverter.GetBytes(dataToSend.Length);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(sequenceNumber);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 12; // pad data to 16 bytes
            // remaining 8 bytes left padded by zeros

            Array.Copy(dataToSend, 0, data, dataIdx, dataToSend.Length);

            return new RequestCommand(CommandCodes.FLASH_DATA, data);
        }
        /// <summary>
        /// Same word layout as GetFlashBeginCommand, with the uncompressed size as the first word.
        /// </summary>
        public static EspCommand GetFlashDeflBeginCommand(Int32 uncompressedSize, Int32 numberOfDataPackets, Int32 dataPacketSize, Int32 flashOffset)
        {
            const Int32 totalDataSize = 16;
            Byte[] data = new Byte[totalDataSize];
            Byte[] sizeBytes;
            int dataIdx = 0;
            sizeBytes = BitConverter.GetBytes(uncompressedSize);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(numberOfDataPackets);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(dataPacketSize);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(flashOffset);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);

            return new RequestCommand(CommandCodes.FLASH_DEFL_BEGIN, data);
        }
        /// <summary>
        /// Same reboot encoding as GetFlashEndCommand, sent under the FLASH_DEFL_END code.
        /// </summary>
        public static EspCommand GetFlashDeflEndCommand(Boolean reboot)
        {
            Byte[] data = BitConverter.GetBytes(reboot ? 0x00 : 0x01); // 32-bit word
            return new RequestCommand(CommandCodes.FLASH_DEFL_END, data);
        }
        /// <summary>
        /// Same header-plus-block layout and checksum split as GetFlashDataCommand, sent under the
        /// FLASH_DEFL_DATA code.
        /// </summary>
        public static EspCommand GetFlashDeflDataCommand(Byte[] dataToSend, Int32 sequenceNumber)
        {
            const Int32 totalDataSize = 16;
            Byte[] data = new Byte[totalDataSize + dataToSend.Length];
            Byte[] sizeBytes;
            int dataIdx = 0;
            sizeBytes = BitConverter.GetBytes(dataToSend.Length);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(sequenceNumber);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 12; // pad data to 16 bytes
            // remaining 8 bytes left padded by zeros

            Array.Copy(dataToSend, 0, data, dataIdx, dataToSend.Length);

            return new RequestCommand(CommandCodes.FLASH_DEFL_DATA, data);
        }
        /// <summary>
        /// Four words in parameter order: total size, packet count, packet size, memory offset.
        /// </summary>
        public static EspCommand GetMemBeginCommand(Int32 totalSize, Int32 numberOfPackets, Int32 dataSizePerPacket, Int32 memoryOffset)
        {
            const Int32 totalDataSize = 16;
            Byte[] data = new Byte[totalDataSize];
            Byte[] sizeBytes;
            int dataIdx = 0;
            sizeBytes = BitConverter.GetBytes(totalSize);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(numberOfPackets);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(dataSizePerPacket);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(memoryOffset);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);

            return new RequestCommand(CommandCodes.MEM_BEGIN, data);
        }
        /// <summary>
        /// Eight bytes. The first word is 1 when entryPointAddress is zero and 0 otherwise; the
        /// second word is the address itself. Example: address 0 gives the words 1 and 0.
        /// </summary>
        public static EspCommand GetMemEndCommand(Int32 entryPointAddress)
        {
            const Int32 totalDataSize = 8;
            Byte[] data = new Byte[totalDataSize];
            Byte[] sizeBytes;
            int dataIdx = 0;
            sizeBytes = BitConverter.GetBytes(entryPointAddress != 0 ? 0x00 : 0x01);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(entryPointAddress);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);

            return new RequestCommand(CommandCodes.MEM_END, data);
        }
        /// <summary>
        /// Same header-plus-block layout as GetFlashDataCommand. MEM_DATA is also one of the codes
        /// that RequestCommand checksums.
        /// </summary>
        public static EspCommand GetMemDataCommand(Byte[] dataToSend, Int32 sequenceNumber)
        {
            const Int32 totalDataSize = 16;
            Byte[] data = new Byte[totalDataSize + dataToSend.Length];
            Byte[] sizeBytes;
            int dataIdx = 0;
            sizeBytes = BitConverter.GetBytes(dataToSend.Length);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(sequenceNumber);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 12; // pad data to 16 bytes
            // remaining 8 bytes left padded by zeros

            Array.Copy(dataToSend, 0, data, dataIdx, dataToSend.Length);

            return new RequestCommand(CommandCodes.MEM_DATA, data);
        }
        /// <summary>
        /// Four words in parameter order: address, value, mask, delay.
        /// </summary>
        public static EspCommand GetRegWriteCommand(Int32 address, Int32 value, Int32 mask, Int32 delay)
        {
            const Int32 totalDataSize = 16;
            Byte[] data = new Byte[totalDataSize];
            Byte[] sizeBytes;
            int dataIdx = 0;
            sizeBytes = BitConverter.GetBytes(address);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(value);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(mask);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(delay);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);

            return new RequestCommand(CommandCodes.WRITE_REG, data);
        }
        /// <summary>
        /// A single word holding the register address.
        /// </summary>
        public static EspCommand GetRegReadCommand(Int32 address)
        {
            const Int32 totalDataSize = 4;
            Byte[] data = new Byte[totalDataSize];
            Byte[] sizeBytes;
            sizeBytes = BitConverter.GetBytes(address);
            Array.Copy(sizeBytes, 0, data, 0, sizeBytes.Length);

            return new RequestCommand(CommandCodes.READ_REG, data);
        }

        /// <summary>
        /// Six words (24 bytes) in parameter order, from id to statusMask.
        /// </summary>
        public static EspCommand GetSpiSetParamsCommand(Int32 id, Int32 totalSize, Int32 blockSize, Int32 sectorSize, Int32 pageSize, Int32 statusMask)
        {
            const Int32 totalDataSize = 24;
            Byte[] data = new Byte[totalDataSize];
            Byte[] sizeBytes;
            int dataIdx = 0;
            sizeBytes = BitConverter.GetBytes(id);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(totalSize);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(blockSize);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(sectorSize);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(pageSize);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(statusMask);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);

            return new RequestCommand(CommandCodes.SPI_SET_PARAMS, data);
        }
        /// <summary>
        /// A single word carrying value unchanged.
        /// </summary>
        public static EspCommand GetSpiAttachCommand(Int32 value)
        {
            const Int32 totalDataSize = 4;
            Byte[] data = new Byte[totalDataSize];
            Byte[] sizeBytes;
            sizeBytes = BitConverter.GetBytes(value);
            Array.Copy(sizeBytes, 0, data, 0, sizeBytes.Length);

            return new RequestCommand(CommandCodes.SPI_ATTACH, data);
        }
        /// <summary>
        /// Two words: baudrate, then value.
        /// </summary>
        public static EspCommand GetChangeBaudrateCommand(Int32 baudrate, Int32 value)
        {
            const Int32 totalDataSize = 8;
            Byte[] data = new Byte[totalDataSize];
            Byte[] sizeBytes;
            int dataIdx = 0;
            sizeBytes = BitConverter.GetBytes(baudrate);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(value);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);

            return new RequestCommand(CommandCodes.CHANGE_BAUDRATE, data);
        }
        /// <summary>
        /// The payload is 16 bytes, but only the first two words (address, then size) are written;
        /// bytes 8–15 stay zero.
        /// </summary>
        public static EspCommand GetSpiFlashMd5Command(Int32 address, Int32 size)
        {
            const Int32 totalDataSize = 16;
            Byte[] data = new Byte[totalDataSize];
            Byte[] sizeBytes;
            int dataIdx = 0;
            sizeBytes = BitConverter.GetBytes(address);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(size);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);

            return new RequestCommand(CommandCodes.SPI_FLASH_MD5, data);
        }
        /// <summary>
        /// Empty payload, so ToArray produces a bare 8-byte header whose length field is 0.
        /// </summary>
        public static EspCommand GetEraseFlashCommand()
        {
            return new RequestCommand(CommandCodes.ERASE_FLASH, new Byte[0]);
        }
        /// <summary>
        /// Two words: flash offset, then erase size.
        /// </summary>
        public static EspCommand GetEraseRegionCommand(Int32 flashOffset, Int32 eraseSize)
        {
            const Int32 totalDataSize = 8;
            Byte[] data = new Byte[totalDataSize];
            Byte[] sizeBytes;
            int dataIdx = 0;
            sizeBytes = BitConverter.GetBytes(flashOffset);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(eraseSize);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);

            return new RequestCommand(CommandCodes.ERASE_REGION, data);
        }
        /// <summary>
        /// Four words in parameter order: flash offset, read size, packet size, maximum
        /// unacknowledged packets.
        /// </summary>
        public static EspCommand GetReadFlashCommand(Int32 flashOffset, Int32 readSize, Int32 dataSizePerPacket, Int32 numberOfMaxUnAckPackets)
        {
            const Int32 totalDataSize = 16;
            Byte[] data = new Byte[totalDataSize];
            Byte[] sizeBytes;
            int dataIdx = 0;
            sizeBytes = BitConverter.GetBytes(flashOffset);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(readSize);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(dataSizePerPacket);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);
            dataIdx += 4; // int32

            sizeBytes = BitConverter.GetBytes(numberOfMaxUnAckPackets);
            Array.Copy(sizeBytes, 0, data, dataIdx, sizeBytes.Length);

            return new RequestCommand(CommandCodes.READ_FLASH, data);
        }
    }
}
