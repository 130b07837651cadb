using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Telnoria.DfuFileFormat;

namespace FirmwareUpdater.Tests
{
    /// <summary>
    /// Builds DfuSe files (ST's UM0391) for the tests
    /// </summary>
    internal static class DfuTestFile
    {
        /// <summary>
        /// Builds a DfuSe file; target i (alternate setting i) holds the elements targets[i].
        /// </summary>
        public static byte[] Build(params ImageElement[][] targets)
        {
            var body = new List<byte>();
            for (int i = 0; i < targets.Length; i++)
            {
                var elements = targets[i].SelectMany(e => BitConverter.GetBytes(e.ElementAddress)
                    .Concat(BitConverter.GetBytes(e.Data.Length)).Concat(e.Data)).ToArray();
                var prefix = new TargetPrefix("Flash", targets[i].Length) { AlternateSettings = (byte)i, TargetSize = elements.Length };
                body.AddRange(prefix.GetBytes());
                body.AddRange(elements);
            }

            var file = new List<byte>(Encoding.ASCII.GetBytes("DfuSe")) { 0x01 };
            file.AddRange(BitConverter.GetBytes(11 + body.Count));
            file.Add((byte)targets.Length);
            file.AddRange(body);
            // bcdDevice, idProduct 0xDF11, idVendor 0x0483, bcdDFU 0x011A, "UFD", length 16
            file.AddRange(new byte[] { 0x00, 0x00, 0x11, 0xDF, 0x83, 0x04, 0x1A, 0x01, (byte)'U', (byte)'F', (byte)'D', 16 });
            // Reflected CRC-32, init 0xFFFFFFFF, stored without the final XOR.
            uint crc = 0xFFFFFFFF;
            foreach (byte b in file)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
                }
            }
            file.AddRange(BitConverter.GetBytes(crc));
            return file.ToArray();
        }

        /// <summary>
        /// Writes a DfuSe file of one target to a new temporary .dfu file and returns its path.
        /// </summary>
        public static string Write(params ImageElement[] elements)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dfu");
            File.WriteAllBytes(path, Build(elements));
            return path;
        }
    }
}
