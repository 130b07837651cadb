// Stands in for an STM32's system-memory bootloader on USART (ST's AN3155): the 0x7F sync, then
// commands GET, GET_ID, READ_MEM, GO, WRITE_MEM and ERASE, each a byte and its complement, each
// answered with ACK or NACK; it keeps the bytes written to its memory, where a write only clears bits,
// as in flash.
using System.IO.Ports;
using System.Linq;

namespace SerialDevices
{
    /// <summary>
    /// STM32 USART bootloader on the device end of a serial link
    /// </summary>
    public class Stm32UsartBootloader : SerialDevice
    {
        private const byte SYNC = 0x7F;
        private const byte ACK = 0x79;
        private const byte NACK = 0x1F;

        private const byte GET = 0x00;
        private const byte GET_ID = 0x02;
        private const byte READ_MEM = 0x11;
        private const byte GO = 0x21;
        private const byte WRITE_MEM = 0x31;
        private const byte ERASE = 0x43;

        /// <summary>
        /// Bootloader version answered to GET
        /// </summary>
        private const byte VERSION = 0x31;

        /// <summary>
        /// Chip id answered to GET_ID (STM32F42x/43x)
        /// </summary>
        private static readonly byte[] s_ChipId = { 0x04, 0x19 };

        /// <summary>
        /// Flash sector sizes of the chip from 0x08000000, two banks of 4*16K, 1*64K, 7*128K
        /// </summary>
        private static readonly uint[] s_SectorSizes = Enumerable.Repeat(
            new uint[] { 0x4000, 0x4000, 0x4000, 0x4000, 0x10000, 0x20000, 0x20000, 0x20000, 0x20000, 0x20000, 0x20000, 0x20000 }, 2)
            .SelectMany(x => x).ToArray();

        private const uint FLASH_START = 0x08000000;

        /// <summary>
        /// Set once the sync byte was answered
        /// </summary>
        private bool m_Synced;

        /// <summary>
        /// Starts the bootloader on the device end of the link
        /// </summary>
        /// <param name="portName">Device's end of the link</param>
        public Stm32UsartBootloader(string portName)
            : base(portName, Parity.Even)
        {
        }

        /// <summary>
        /// Serves the sync byte or one command
        /// </summary>
        protected override void Serve()
        {
            byte command = ReadByte();

            if (!m_Synced)
            {
                if (command == SYNC)
                {
                    m_Synced = true;
                    Send(ACK);
                }
                return;
            }

            // 0x7F is no command: a sync byte after sync is refused at once
            if (command == SYNC || (byte)~command != ReadByte())
            {
                Send(NACK);
                return;
            }

            switch (command)
            {
                case GET:
                    var commands = new byte[] { GET, GET_ID, READ_MEM, GO, WRITE_MEM, ERASE };
                    Send(new byte[] { ACK, (byte)commands.Length, VERSION }.Concat(commands).Concat(new byte[] { ACK }).ToArray());
                    break;

                case GET_ID:
                    Send(new byte[] { ACK, (byte)(s_ChipId.Length - 1) }.Concat(s_ChipId).Concat(new byte[] { ACK }).ToArray());
                    break;

                case READ_MEM:
                    {
                        Send(ACK);
                        if (!ReadAddress(out uint address))
                        {
                            return;
                        }
                        byte n = ReadByte();
                        if ((byte)~n != ReadByte())
                        {
                            Send(NACK);
                            return;
                        }
                        Send(new byte[] { ACK }.Concat(Read(address, n + 1)).ToArray());
                    }
                    break;

                case GO:
                    // Nothing runs here: the jump is only acknowledged
                    Send(ACK);
                    ReadAddress(out _);
                    break;

                case WRITE_MEM:
                    {
                        Send(ACK);
                        if (!ReadAddress(out uint address))
                        {
                            return;
                        }
                        byte n = ReadByte();
                        byte[] data = ReadBytes(n + 1);
                        if (data.Aggregate(n, (crc, b) => (byte)(crc ^ b)) != ReadByte())
                        {
                            Send(NACK);
                            return;
                        }
                        lock (m_Memory)
                        {
                            for (int i = 0; i < data.Length; i++)
                            {
                                // Flash: a write only clears bits, an erase sets them
                                uint at = address + (uint)i;
                                m_Memory[at] = (byte)(data[i] & (m_Memory.TryGetValue(at, out byte old) ? old : 0xFF));
                            }
                        }
                        Send(ACK);
                    }
                    break;

                case ERASE:
                    {
                        Send(ACK);
                        byte n = ReadByte();
                        if (n == 0xFF)
                        {
                            // Global erase: 0xFF then 0x00
                            if (ReadByte() != 0x00)
                            {
                                Send(NACK);
                                return;
                            }
                            lock (m_Memory)
                            {
                                m_Memory.Clear();
                            }
                            Send(ACK);
                            return;
                        }
                        byte[] sectors = ReadBytes(n + 1);
                        if (sectors.Aggregate(n, (crc, b) => (byte)(crc ^ b)) != ReadByte() || sectors.Any(s => s >= s_SectorSizes.Length))
                        {
                            Send(NACK);
                            return;
                        }
                        foreach (byte sector in sectors)
                        {
                            EraseSector(sector);
                        }
                        Send(ACK);
                    }
                    break;

                default:
                    Send(NACK);
                    break;
            }
        }

        /// <summary>
        /// Reads 4 address bytes (MSB first) and their checksum; answers ACK if they match, else NACK
        /// </summary>
        private bool ReadAddress(out uint address)
        {
            byte[] bytes = ReadBytes(4);
            address = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
            bool valid = (byte)(bytes[0] ^ bytes[1] ^ bytes[2] ^ bytes[3]) == ReadByte();
            Send(valid ? ACK : NACK);
            return valid;
        }

        /// <summary>
        /// Sets a flash sector to 0xFF
        /// </summary>
        private void EraseSector(byte sector)
        {
            uint start = FLASH_START + (uint)s_SectorSizes.Take(sector).Sum(s => (long)s);
            Erase(start, start + s_SectorSizes[sector]);
        }

        private byte[] ReadBytes(int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
            {
                bytes[i] = ReadByte();
            }
            return bytes;
        }

        private void Send(params byte[] bytes)
        {
            m_Port.Write(bytes, 0, bytes.Length);
        }
    }
}
