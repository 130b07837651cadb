using System;
using System.IO;
using FirmwareUpdater.FirmwareService;
using FirmwareUpdater.FirmwareService.Esp32;
using SerialDevices;
using Telnoria.DfuFileFormat;
using Xunit;

namespace FirmwareUpdater.Tests
{
    public class EspFirmwareServiceTests
    {
        private static EspFirmwareService Service => EspFirmwareService.Instance;

        private static string Update(DeviceEntry device, string path)
        {
            return FirmwareUpdateRun.Run(Service, () => Service.UpdateFirmware(device, path));
        }

        /// <summary>
        /// Flashes a .dfu of one element to the ROM loader stand-in on a pty pair; returns the failure message, or null.
        /// </summary>
        private static string Flash(uint offset, byte[] data, out byte[] written)
        {
            string path = DfuTestFile.Write(new ImageElement(offset, data));
            try
            {
                using (var pty = new PtyPair())
                using (var loader = new Esp32RomLoader(pty.DevicePort))
                {
                    string failure = Update(new DeviceEntry(0x0403, 0x6001, pty.ProgramPort), path);
                    written = loader.Read(offset, data.Length);
                    return failure;
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void UpdateFirmware_WritesTheDfuElementAtItsOffset()
        {
            byte[] data = new byte[0x400 * 3 + 100]; // four blocks, the last one padded
            new Random(2).NextBytes(data);

            Assert.Null(Flash(0x10000, data, out byte[] written));
            Assert.Equal(data, written);
        }

        [Fact]
        public void UpdateFirmware_FailsWhenTheLoaderAnswersWithAnError()
        {
            // The stand-in's flash ends at 4 MB: FLASH_BEGIN beyond it is refused
            Assert.StartsWith("Device error", Flash(0x3FFC00, new byte[0x800], out _));
        }

        [Fact]
        public void UpdateFirmware_RefusesAFileThatIsNotDfu()
        {
            Assert.Equal("Wrong file format", Update(new DeviceEntry(0, 0, "none"), "firmware.bin"));
        }
    }
}
