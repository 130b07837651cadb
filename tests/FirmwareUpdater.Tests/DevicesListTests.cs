/*
 * Checks that UpdateDevicesList downloads the device list over HTTP and keeps only the entries the
 * program supports. A local HttpListener on a free loopback port answers every request, whatever
 * its path, with the fixed XML below. The test then reads Utility.Instance.DevicesList and checks
 * the names kept, a device type, a flag and the order of firmware versions.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FirmwareUpdater;
using Xunit;

namespace FirmwareUpdater.Tests
{
    public class DevicesListTests
    {
        /// <summary>
        /// The assertions expect Toaster, DSK-3 and the group's Unknown slider to be dropped, and
        /// the three firmware entries to come back reordered.
        /// </summary>
        private const string DevicesXml =
@"<devices>
  <device name=""KAIROS 2 Wi-Fi (HPN-2)"" vid=""0x403"" pid=""0x6010"">
    <firmware version=""1.2.0"" date=""01.02.2020""><changes_list><item>B</item></changes_list><file_url>http://127.0.0.1/b.dfu</file_url></firmware>
    <firmware version=""1.10.0""><changes_list><item>C</item></changes_list><file_url>http://127.0.0.1/c.dfu</file_url></firmware>
    <firmware version=""1.9.1""><changes_list/><file_url>http://127.0.0.1/a.dfu</file_url></firmware>
  </device>
  <device_group name=""Sliders"">
    <device name=""HSM-1"" vid=""0x483"" pid=""0xDF11""/>
    <device name=""Unknown slider"" vid=""0x483"" pid=""0xDF11""/>
  </device_group>
  <device name=""Toaster"" vid=""0x1234"" pid=""0x5678""/>
  <device name=""DSK-3"" vid=""0x483"" pid=""0x5740""><min_sfu_version>9.0.0.0</min_sfu_version></device>
</devices>";

        [Fact]
        public void UpdateDevicesList_KeepsSupportedDevicesWithTheirTypeAndNewestFirmwareFirst()
        {
            // Binding to port 0 lets the OS pick a free port; the probe is then stopped so that
            // the HttpListener can take the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                var server = new Thread(() =>
                {
                    // Disposing the listener at the end of the using block makes GetContext throw;
                    // catching those exceptions ends the loop without failing the background
                    // thread.
                    try
                    {
                        while (true)
                        {
                            var context = listener.GetContext();
                            byte[] body = Encoding.UTF8.GetBytes(DevicesXml);
                            context.Response.ContentType = "text/xml";
                            context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        }
                    }
                    catch (HttpListenerException) { }
                    catch (System.ObjectDisposedException) { }
                    catch (System.InvalidOperationException) { }
                }) { IsBackground = true };
                server.Start();

                // This is called inside the using block so that the listener is still answering.
                // Utility.Instance keeps the result, which is read after the listener is gone.
                Utility.Instance.UpdateDevicesList("http://127.0.0.1:" + port + "/devices.xml");
            }

            var list = Utility.Instance.DevicesList;
            Assert.Equal(new[] { "KAIROS 2 Wi-Fi (HPN-2)", "Sliders" }, list.Select(x => x.Name).ToArray());

            var device = (Device)list[0];
            Assert.Equal(DeviceType.ESP32, device.DeviceType);
            // 1.10.0 must come before 1.9.1, so the versions are ordered as numbers, newest first;
            // a plain string order would put 1.9.1 ahead.
            Assert.Equal(new[] { "1.10.0", "1.9.1", "1.2.0" }, device.FirmwareList.Select(x => x.Version).ToArray());

            var group = (DeviceGroup)list[1];
            Assert.Equal("HSM-1", group.SubdevicesList.Single().Name);
            Assert.Equal(DeviceType.STM32_DFU, group.SubdevicesList[0].DeviceType);
            Assert.Equal(DeviceFlags.FakeOTP, group.SubdevicesList[0].Flags);
        }
    }
}
