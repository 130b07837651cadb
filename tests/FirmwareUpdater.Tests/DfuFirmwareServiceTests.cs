/*
 * Drives DfuFirmwareService.Instance against the DFU device that winusb.dll presents, whose memory
 * the test sets and reads directly through two extra exports. Each test finds the device by a real
 * search. It then either reads the device's OTP identity with DownloadData or flashes a .dfu built
 * by DfuTestFile, and compares the device memory or the failure message. The service is shared by
 * all tests, so event handlers are removed in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FirmwareUpdater.FirmwareService;
using FirmwareUpdater.FirmwareService.DFU;
using Telnoria.DfuFileFormat;
using Xunit;

namespace FirmwareUpdater.Tests
{
    /// <summary>
    /// DfuFirmwareService against the stand-in DfuSe bootloader behind WinUSB (stubs/DfuDevice)
    /// </summary>
    public class DfuFirmwareServiceTests
    {
        private const uint FLASH_START = 0x08000000;
        private const uint OTP_START = 0x1FFF7800;

        /// <summary>
        /// StandIn_SetMemory and StandIn_GetMemory write and read device memory at an address
        /// without going through DFU; the tests require both to return true.
        /// </summary>
        [DllImport("winusb.dll")]
        private static extern bool StandIn_SetMemory(uint address, byte[] data, int length);
        [DllImport("winusb.dll")]
        private static extern bool StandIn_GetMemory(uint address, [Out] byte[] data, int length);

        private static DfuFirmwareService Service => DfuFirmwareService.Instance;

        private static byte[] ReadMemory(uint address, int length)
        {
            byte[] data = new byte[length];
            Assert.True(StandIn_GetMemory(address, data, length));
            return data;
        }

        /// <summary>
        /// Looks for DFU devices as the instruction page does, and returns the one found
        /// </summary>
        private static DeviceEntry FindDevice()
        {
            // The search runs on another task so that it can be bounded. After 10 seconds
            // LookingForDevices is cleared to stop it, and the second Wait lets it finish before
            // ConnectedDevices is read. Assert.Single then requires exactly one device.
            var search = Task.Run(() => Service.LookForDevices());
            if (!search.Wait(10000))
            {
                Service.LookingForDevices = false;
                search.Wait();
            }
            return Assert.Single(Service.ConnectedDevices);
        }

        /// <summary>
        /// Flashes a .dfu of the elements as the installation page does; returns the failure message, or null
        /// </summary>
        private static string Flash(params ImageElement[] elements)
        {
            var device = FindDevice();
            string path = DfuTestFile.Write(elements);
            try
            {
                return FirmwareUpdateRun.Run(Service, () => Service.UpdateFirmware(device, path, false));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void LookForDevices_FindsTheDeviceAndDownloadDataReadsItsIdentityFromTheOtp()
        {
            // Name, hardware code, hardware version and revision, firmware version and revision, firmware hash
            byte[] identity = Encoding.ASCII.GetBytes("HSM-1\0\0\0HW000123").Concat(new byte[] { 1, 2, 3, 4 })
                .Concat(Encoding.ASCII.GetBytes("0123456789abcdef0123456789abcdef")).ToArray();
            // The identity is 8 bytes of name, 8 of hardware code, 4 version bytes and a
            // 32-character hash: 8+8+4+32 = 52, the length downloaded below.
            Assert.True(StandIn_SetMemory(OTP_START, identity, identity.Length));

            var device = FindDevice();
            Assert.Equal(0x0483, device.VID);
            Assert.Equal(0xDF11, device.PID);
            var sectors = Service.GetSectorList(device);
            Assert.Equal(12, sectors.Count(x => x.Type == MemorySectorType.InternalFlash && x.Erasable));
            var otp = Assert.Single(sectors, x => x.Type == MemorySectorType.OTP);
            Assert.Equal(OTP_START, otp.StartAddress);

            // DownloadData reports through OnDataDownloadDone. The handler stores the bytes and
            // signals the event that the test waits on for up to 10 seconds.
            byte[] data = null;
            var done = new ManualResetEventSlim();
            DataDownloadDoneEventHandler onDone = (s, e) => { data = e.Data; done.Set(); };
            Service.OnDataDownloadDone += onDone;
            try
            {
                Service.DownloadData(device, otp.StartAddress, 52);
                Assert.True(done.Wait(10000));
            }
            finally
            {
                Service.OnDataDownloadDone -= onDone;
            }
            Assert.Equal(identity, data);
        }

        [Fact]
        public void UpdateFirmware_ErasesAndWritesTheDfuElements()
        {
            // A fixed seed keeps the data the same on every run. The second element starts at
            // 0x08004000 and, at 0x4006 bytes, ends at 0x08008006, six bytes past 0x08008000.
            var random = new Random(3);
            byte[] first = new byte[700];
            byte[] second = new byte[0x4000 + 6]; // spans two sectors, in 17 blocks of wTransferSize
            random.NextBytes(first);
            random.NextBytes(second);

            Assert.Null(Flash(new ImageElement(FLASH_START, first), new ImageElement(FLASH_START + 0x4000, second)));
            Assert.Equal(first, ReadMemory(FLASH_START, first.Length));
            Assert.Equal(second, ReadMemory(FLASH_START + 0x4000, second.Length));
        }

        [Fact]
        public void UpdateFirmware_FailsWithTheDfuErrorAtAnAddressTheDeviceLacks()
        {
            bool done = false;
            FirmwareUpdateDoneEventHandler onDone = (s, e) => done = true;
            Service.OnFirmwareUpdateDone += onDone;
            try
            {
                // The flash ends at 0x08100000: the address pointer is refused with errTARGET, in dfuERROR
                Assert.Equal("DFU error 0x01 in state 10", Flash(new ImageElement(FLASH_START + 0x100000, new byte[16])));
                // A refused update must not raise OnFirmwareUpdateDone; the failure shows only
                // through the returned message.
                Assert.False(done);
            }
            finally
            {
                Service.OnFirmwareUpdateDone -= onDone;
            }
        }
    }
}
