/*
 * Reads a DfuSe file (ST's UM0391): an 11-byte prefix ("DfuSe", version, image size, number of
 * targets), then each target as its 274-byte TargetPrefix followed by its elements, then the
 * 16-byte DFU suffix ending in the CRC. The constructor checks the signatures, the sizes and the
 * CRC and throws an exception with a plain message when the file is no DfuSe file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Telnoria.DfuFileFormat
{
    public class DfuFile
    {
        public const int    PrefixLength = 11;
        public const int    SuffixLength = 16;
        public const int    ElementHeaderLength = 8;
        public const string PrefixSignature = "DfuSe";
        public const string SuffixSignature = "UFD";

        public List<DfuImage> DfuImagesList = new List<DfuImage>();

        public DfuFile(string path)
        {
            byte[] buffer = File.ReadAllBytes(path);
            int imageLength = buffer.Length - SuffixLength;

            Check(buffer.Length >= PrefixLength + SuffixLength &&
                  Encoding.ASCII.GetString(buffer, 0, PrefixSignature.Length) == PrefixSignature &&
                  Encoding.ASCII.GetString(buffer, imageLength + 8, SuffixSignature.Length) == SuffixSignature &&
                  buffer[imageLength + 11] == SuffixLength, "The file is not a DfuSe file");
            // The CRC covers every byte before its own four.
            Check(ComputeCrc(buffer, buffer.Length - 4) == BitConverter.ToUInt32(buffer, buffer.Length - 4),
                  "The DfuSe file is damaged (wrong CRC)");
            // The image size in the prefix counts the prefix and the targets, not the suffix.
            Check(BitConverter.ToUInt32(buffer, 6) == imageLength, "The DfuSe file is damaged (wrong size)");

            int targetsCount = buffer[10];
            int sourceIndex = PrefixLength;

            for (int target = 0; target < targetsCount; target++)
            {
                var targetPrefix = new TargetPrefix();
                byte[] prefixBytes = new byte[TargetPrefix.TargetPrefixLength];

                Check(sourceIndex + prefixBytes.Length <= imageLength, "The DfuSe file is damaged (wrong size)");
                Array.Copy(buffer, sourceIndex, prefixBytes, 0, prefixBytes.Length);
                // ParseFrom looks for the signature anywhere in the buffer, so it must sit at the start.
                Check(TargetPrefix.GetSignatureOffset(prefixBytes) == 0 && targetPrefix.ParseFrom(prefixBytes),
                      "The file is not a DfuSe file");
                sourceIndex += prefixBytes.Length;

                // The target size counts the elements with their 8-byte headers.
                Check(targetPrefix.TargetSize <= imageLength - sourceIndex, "The DfuSe file is damaged (wrong size)");
                int targetEnd = sourceIndex + targetPrefix.TargetSize;

                var dfuImage = new DfuImage(targetPrefix);

                for (int element = 0; element < targetPrefix.ElementsCount; element++)
                {
                    Check(sourceIndex + ElementHeaderLength <= targetEnd, "The DfuSe file is damaged (wrong size)");
                    uint elementAddress = BitConverter.ToUInt32(buffer, sourceIndex);
                    int elementSize = BitConverter.ToInt32(buffer, sourceIndex + 4);
                    sourceIndex += ElementHeaderLength;

                    Check(elementSize >= 0 && elementSize <= targetEnd - sourceIndex, "The DfuSe file is damaged (wrong size)");
                    byte[] data = new byte[elementSize];
                    Array.Copy(buffer, sourceIndex, data, 0, elementSize);
                    sourceIndex += elementSize;

                    dfuImage.ImageElementsList.Add(new ImageElement(elementAddress, data));
                }

                Check(sourceIndex == targetEnd, "The DfuSe file is damaged (wrong size)");
                this.DfuImagesList.Add(dfuImage);
            }

            Check(sourceIndex == imageLength, "The DfuSe file is damaged (wrong size)");
        }

        /// <summary>
        /// Reflected CRC-32 (polynomial 0xEDB88320, initial value 0xFFFFFFFF) of the first count bytes.
        /// The DFU suffix stores the register without the final XOR, that is the bitwise complement
        /// of the usual CRC-32 (the usual CRC-32 of "123456789" is 0xCBF43926, this gives 0x340BC6D9).
        /// </summary>
        private static uint ComputeCrc(byte[] buffer, int count)
        {
            uint crc = 0xFFFFFFFF;

            for (int i = 0; i < count; i++)
            {
                crc ^= buffer[i];

                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }

            return crc;
        }

        private static void Check(bool condition, string message)
        {
            if (!condition)
            {
                throw new Exception(message);
            }
        }
    }
}
