// Stands in for an ESP32's serial ROM loader (Espressif's serial protocol): SLIP frames holding a
// request (direction 0, command, size, checksum, data), each answered by a response frame whose data
// ends in the ESP32 ROM's four status bytes. It serves SYNC, FLASH_BEGIN, FLASH_DATA and FLASH_END on
// a 4 MB flash and keeps the bytes written at their offsets.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace SerialDevices
{
    /// <summary>
    /// ESP32 ROM loader on the device end of a serial link
    /// </summary>
    public class Esp32RomLoader : SerialDevice
    {
        private const byte SLIP_END = 0xC0;
        private const byte SLIP_ESC = 0xDB;
        private const byte SLIP_ESC_END = 0xDC;
        private const byte SLIP_ESC_ESC = 0xDD;

        private const byte FLASH_BEGIN = 0x02;
        private const byte FLASH_DATA = 0x03;
        private const byte FLASH_END = 0x04;
        private const byte SYNC = 0x08;

        /// <summary>
        /// ROM loader error codes: message invalid, failed to act on message, invalid checksum
        /// </summary>
        private const byte INVALID_MESSAGE = 0x05;
        private const byte FAILED_TO_ACT = 0x06;
        private const byte INVALID_CRC = 0x07;

        private const uint FLASH_SIZE = 0x400000;
        private const uint SECTOR_SIZE = 0x1000;

        /// <summary>
        /// Number of responses the ROM gives to one SYNC
        /// </summary>
        private const int SYNC_RESPONSES = 8;

        /// <summary>
        /// Data of SYNC: 0x07 0x07 0x12 0x20 and 32 bytes 0x55
        /// </summary>
        private static readonly byte[] s_SyncData = new byte[] { 0x07, 0x07, 0x12, 0x20 }.Concat(Enumerable.Repeat((byte)0x55, 32)).ToArray();

        /// <summary>
        /// Download set up by FLASH_BEGIN, until FLASH_END
        /// </summary>
        private bool m_FlashMode;
        private uint m_FlashOffset;
        private int m_BlocksCount;
        private int m_BlockSize;
        private int m_NextSequence;

        /// <summary>
        /// Starts the ROM loader on the device end of the link
        /// </summary>
        /// <param name="portName">Device's end of the link</param>
        public Esp32RomLoader(string portName)
            : base(portName, Parity.None)
        {
        }

        /// <summary>
        /// Reads one request frame and answers it
        /// </summary>
        protected override void Serve()
        {
            byte[] frame = ReadFrame();
            if (frame.Length < 8 || frame[0] != 0x00)
            {
                return; // No request
            }

            byte command = frame[1];
            uint checksum = BitConverter.ToUInt32(frame, 4);
            byte[] data = frame.Skip(8).ToArray();
            if (BitConverter.ToUInt16(frame, 2) != data.Length)
            {
                Answer(command, INVALID_MESSAGE);
                return;
            }

            switch (command)
            {
                case SYNC:
                    if (data.SequenceEqual(s_SyncData))
                    {
                        for (int i = 0; i < SYNC_RESPONSES; i++)
                        {
                            Answer(command, 0);
                        }
                    }
                    break;

                case FLASH_BEGIN:
                    {
                        // ESP32: erase size, number of blocks, block size, offset
                        if (data.Length != 16)
                        {
                            Answer(command, INVALID_MESSAGE);
                            return;
                        }
                        uint eraseSize = BitConverter.ToUInt32(data, 0);
                        uint offset = BitConverter.ToUInt32(data, 12);
                        if ((ulong)offset + eraseSize > FLASH_SIZE)
                        {
                            Answer(command, FAILED_TO_ACT);
                            return;
                        }
                        // Erases whole sectors
                        uint start = offset / SECTOR_SIZE * SECTOR_SIZE;
                        uint end = (offset + eraseSize + SECTOR_SIZE - 1) / SECTOR_SIZE * SECTOR_SIZE;
                        Erase(start, end);
                        m_FlashMode = true;
                        m_FlashOffset = offset;
                        m_BlocksCount = BitConverter.ToInt32(data, 4);
                        m_BlockSize = BitConverter.ToInt32(data, 8);
                        m_NextSequence = 0;
                        Answer(command, 0);
                    }
                    break;

                case FLASH_DATA:
                    {
                        // Data size, sequence number, two zero words, then the data to write
                        if (!m_FlashMode || data.Length < 16)
                        {
                            Answer(command, INVALID_MESSAGE);
                            return;
                        }
                        int size = BitConverter.ToInt32(data, 0);
                        int sequence = BitConverter.ToInt32(data, 4);
                        if (size != data.Length - 16 || size != m_BlockSize || sequence != m_NextSequence || sequence >= m_BlocksCount)
                        {
                            Answer(command, INVALID_MESSAGE);
                            return;
                        }
                        if (data.Skip(16).Aggregate(0xEFu, (sum, b) => sum ^ b) != checksum)
                        {
                            Answer(command, INVALID_CRC);
                            return;
                        }
                        uint address = m_FlashOffset + (uint)(sequence * m_BlockSize);
                        lock (m_Memory)
                        {
                            for (int i = 0; i < size; i++)
                            {
                                m_Memory[address + (uint)i] = data[16 + i];
                            }
                        }
                        m_NextSequence++;
                        Answer(command, 0);
                    }
                    break;

                case FLASH_END:
                    // One word: 0 to reboot, 1 to stay in the loader; nothing runs here either way
                    if (data.Length != 4)
                    {
                        Answer(command, INVALID_MESSAGE);
                        return;
                    }
                    m_FlashMode = false;
                    Answer(command, 0);
                    break;

                default:
                    Answer(command, INVALID_MESSAGE);
                    break;
            }
        }

        /// <summary>
        /// Sends a response: value 0, data the status bytes (status, error, two reserved)
        /// </summary>
        /// <param name="command">Command answered</param>
        /// <param name="error">0, or the error code</param>
        private void Answer(byte command, byte error)
        {
            var response = new byte[] { 0x01, command, 4, 0, 0, 0, 0, 0, (byte)(error == 0 ? 0 : 1), error, 0, 0 };

            var frame = new List<byte> { SLIP_END };
            foreach (byte b in response)
            {
                frame.AddRange(b == SLIP_END ? new[] { SLIP_ESC, SLIP_ESC_END } : b == SLIP_ESC ? new[] { SLIP_ESC, SLIP_ESC_ESC } : new[] { b });
            }
            frame.Add(SLIP_END);
            m_Port.Write(frame.ToArray(), 0, frame.Count);
        }

        /// <summary>
        /// Reads one SLIP frame and undoes its escapes
        /// </summary>
        private byte[] ReadFrame()
        {
            while (ReadByte() != SLIP_END)
            {
            }

            var frame = new List<byte>();
            byte b;
            while ((b = ReadByte()) != SLIP_END || frame.Count == 0)
            {
                if (b == SLIP_END)
                {
                    continue; // End of a frame, or start of this one
                }
                if (b == SLIP_ESC)
                {
                    b = ReadByte() == SLIP_ESC_END ? SLIP_END : SLIP_ESC;
                }
                frame.Add(b);
            }
            return frame.ToArray();
        }
    }
}
