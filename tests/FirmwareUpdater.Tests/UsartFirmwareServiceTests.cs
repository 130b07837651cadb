using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FirmwareUpdater.FirmwareService;
using FirmwareUpdater.FirmwareService.USART;
using SerialDevices;
using Telnoria.DfuFileFormat;
using Xunit;

namespace FirmwareUpdater.Tests
{
    public class UsartFirmwareServiceTests
    {
        private static UsartFirmwareService Service => UsartFirmwareService.Instance;

        /// <summary>
        /// Looks for the bootloader stand-in on a pty pair, runs the test, then ends the service's threads and port.
        /// </summary>
        private static void WithBootloader(Action<PtyPair, Stm32UsartBootloader> test)
        {
            using (var pty = new PtyPair())
            using (var bootloader = new Stm32UsartBootloader(pty.DevicePort))
            {
                try
                {
                    // The search runs on a pool thread so that it can be bounded. If it has not
                    // returned within 10 s, LookingForDevices is set to false and the untimed Wait
                    // blocks until the search has returned, so the test never runs while the
                    // search is still working.
                    var search = Task.Run(() => Service.LookForDevices(pty.ProgramPort));
                    if (!search.Wait(10000))
                    {
                        Service.LookingForDevices = false;
                        search.Wait();
                    }
                    // The test still runs after a timed-out search, and then fails on its own
                    // assertions about ConnectedDevices.
                    test(pty, bootloader);
                }
                finally
                {
                    Service.AbortTask();
                    Service.DisconnectAllDevices();
                }
            }
        }

        private static string Update(DeviceEntry device, string path)
        {
            // Returns null on success, the failure message otherwise, or "no answer" if neither
            // event arrives within 30 s.
            return FirmwareUpdateRun.Run(Service, () => Service.UpdateFirmware(device, path));
        }

        [Fact]
        public void LookForDevices_FindsTheBootloaderOnThePort()
        {
            // A port that cannot be opened fails that search alone
            Assert.ThrowsAny<IOException>(() => Service.LookForDevices("/dev/no-such-port"));

            // The device found on the pair must be the only connected one and must sit on the
            // program side.
            WithBootloader((pty, bootloader) =>
                Assert.Equal(pty.ProgramPort, Assert.Single(Service.ConnectedDevices).SerialPortName));
        }

        [Fact]
        public void UpdateFirmware_WritesTheDfuElementsToTheBootloader()
        {
            // A fixed seed keeps the data the same on every run.
            var random = new Random(1);
            byte[] first = new byte[700];
            // 0x08004000 + 0x4006 ends at 0x08008006, six bytes past 0x08008000.
            byte[] second = new byte[0x4000 + 6]; // spans two sectors
            random.NextBytes(first);
            random.NextBytes(second);
            // Both elements go into one target of one file, so a single update writes them both.
            string path = DfuTestFile.Write(new ImageElement(0x08000000, first), new ImageElement(0x08004000, second));
            // Starts inside the first sector and ends where the next one starts: only the first is erased
            byte[] third = new byte[0x3F00];
            // 0x08000100 + 0x3F00 ends exactly at 0x08004000, where the second element begins.
            random.NextBytes(third);
            string thirdPath = DfuTestFile.Write(new ImageElement(0x08000100, third));

            try
            {
                WithBootloader((pty, bootloader) =>
                {
                    Assert.Null(Update(Service.ConnectedDevices.Single(), path));
                    Assert.Equal(first, bootloader.Read(0x08000000, first.Length));
                    Assert.Equal(second, bootloader.Read(0x08004000, second.Length));

                    // After the second file is written, the read of the second element at
                    // 0x08004000 must still match. This shows that updating the third element did
                    // not erase the sector holding the second.
                    Assert.Null(Update(Service.ConnectedDevices.Single(), thirdPath));
                    Assert.Equal(third, bootloader.Read(0x08000100, third.Length));
                    Assert.Equal(second, bootloader.Read(0x08004000, second.Length));
                });
            }
            finally
            {
                File.Delete(path);
                File.Delete(thirdPath);
            }
        }

        [Fact]
        public void UpdateFirmware_RefusesAFileThatIsNotDfu()
        {
            // A placeholder device on port "none" is enough here, as the expected result is the
            // format message and not a port error.
            Assert.Equal("Wrong file format", Update(new DeviceEntry(0, 0, "none"), "firmware.hex"));

            // A .bin is refused by the update thread, which then reports nothing more
            string lastMessage = null;
            // This handler is added on its own so it stays subscribed after Run removes its
            // handlers. It then still sees any message the update thread sends later.
            FirmwareUpdateProgressEventHandler progress = (s, e) => lastMessage = e.Message;
            Service.OnFirmwareUpdateProgress += progress;
            try
            {
                Assert.Equal("Wrong file format", Update(new DeviceEntry(0, 0, "none"), "firmware.bin"));
                // Waits up to 5 s for the service to go idle, so that any later progress message
                // has arrived before lastMessage is checked.
                Assert.True(SpinWait.SpinUntil(() => !Service.IsBusy, 5000));
            }
            finally
            {
                Service.OnFirmwareUpdateProgress -= progress;
            }
            // A later message would have overwritten lastMessage, so a match here shows the
            // refusal was the last message reported.
            Assert.Equal("Wrong file format", lastMessage);
        }
    }
}
