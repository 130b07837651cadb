/*
 * Round-trips a DfuSe file built by DfuTestFile through the DfuFile reader, and checks that a
 * corrupted CRC makes the reader throw.
 */
using System;
using System.IO;
using System.Linq;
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
        /// A DfuSe file: target 0 with two elements, target 1 with one.
        /// </summary>
        private static byte[] BuildDfu()
        {
            return DfuTestFile.Build(
                new[] { new ImageElement(0x08000000, s_Data1), new ImageElement(0x08004000, s_Data2) },
                new[] { new ImageElement(0x1FFF7800, s_Data3) });
        }

        /// <summary>
        /// DfuFile reads from a path, so the bytes go through a temp file, which is deleted even
        /// when the constructor throws.
        /// </summary>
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

            // Targets come back in the order they were built, with alternate settings 0 and 1.
            // Their elements follow in order, with sizes 5, 2 and 3.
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
            // The last four bytes of a DfuSe file are its CRC, little-endian, so this flips one
            // bit of the stored CRC and leaves the image untouched.
            bytes[bytes.Length - 2] ^= 0x01;

            // Assert.Throws matches the exact type, so the reader must throw System.Exception
            // itself, not a subclass.
            Assert.Throws<Exception>(() => Read(bytes));
        }
    }
}
