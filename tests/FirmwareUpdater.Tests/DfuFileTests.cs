using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Telnoria.DfuFileFormat;
using Xunit;

namespace FirmwareUpdater.Tests
{
    public class DfuFileTests
    {
        private static readonly byte[] s_Data1 = { 1, 2, 3, 4, 5 };
        private static readonly byte[] s_Data2 = { 0xAA, 0xBB };
        private static readonly byte[] s_Data3 = { 9, 8, 7 };

        /// <summary>
        /// Builds a DfuSe file: target 0 with two elements, target 1 with one.
        /// </summary>
        private static byte[] BuildDfu()
        {
            var targets = new[]
            {
                new { Alt = (byte)0, Elements = new[] { Tuple.Create(0x08000000u, s_Data1), Tuple.Create(0x08004000u, s_Data2) } },
                new { Alt = (byte)1, Elements = new[] { Tuple.Create(0x1FFF7800u, s_Data3) } },
            };
            var body = new List<byte>();
            foreach (var target in targets)
            {
                var elements = target.Elements.SelectMany(e => BitConverter.GetBytes(e.Item1)
                    .Concat(BitConverter.GetBytes(e.Item2.Length)).Concat(e.Item2)).ToArray();
                var prefix = new TargetPrefix("Flash", target.Elements.Length) { AlternateSettings = target.Alt, TargetSize = elements.Length };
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

        private static DfuFile Read(byte[] bytes)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, bytes);
                return new DfuFile(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void DfuFile_ReadsTargetsAndElementsBack()
        {
            DfuFile dfuFile = Read(BuildDfu());

            Assert.Equal(new byte[] { 0, 1 }, dfuFile.DfuImagesList.Select(i => i.TargetPrefix.AlternateSettings));
            var elements = dfuFile.DfuImagesList.SelectMany(i => i.ImageElementsList).ToList();
            Assert.Equal(new uint[] { 0x08000000, 0x08004000, 0x1FFF7800 }, elements.Select(e => e.ElementAddress));
            Assert.Equal(new[] { 5, 2, 3 }, elements.Select(e => e.ElementSize));
            Assert.Equal(s_Data1.Concat(s_Data2).Concat(s_Data3), elements.SelectMany(e => e.Data));
            Assert.Equal(2, dfuFile.DfuImagesList[0].ImageElementsList.Count);
        }

        [Fact]
        public void DfuFile_RefusesAFileWithAWrongCrc()
        {
            byte[] bytes = BuildDfu();
            bytes[bytes.Length - 2] ^= 0x01;

            Assert.Throws<Exception>(() => Read(bytes));
        }
    }
}
