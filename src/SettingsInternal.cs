/*
 * Fixed settings for the updater: the telemetry token, download locations for the installer, the
 * device list and the updater version list, and the table of supported VID and PID combinations.
 * Several table entries share one VID and PID pair, so that pair alone does not single out a
 * model. Utility.FillSupportedDevice copies DeviceType and Flags from the table entries whose
 * Device.Equals matches a downloaded device, and the last match wins. A downloaded device with no
 * match is removed from the list.
 */
using System.Collections.Generic;

namespace FirmwareUpdater
{
    public class SettingsInternal
    {
        /// <summary>
        /// Passed to the client created in Utility.GetMixpanelClient.
        /// </summary>
        internal const string MixpanelToken             = "YOUR_MIXPANEL_TOKEN";
        internal const string TelnoriaWebsiteUrl     = "https://www.vendor.example";
        internal const string InstallerName             = "TelnoriaFirmwareUpdaterInstaller.exe";
        internal const string InstallerUrl              = "https://www.vendor.example/download/software/updater/software";
        /// <summary>
        /// Read by Utility.UpdateDevicesList; the path must end in ".xml" or
        /// WebService.GetDevicesListFromXML returns null.
        /// </summary>
        internal const string DevicesXmlUrl             = "https://www.vendor.example/download/software/updater/software/devices_2.0.xml";
        /// <summary>
        /// Loaded by WebService.GetAppSoftwareList into AppSoftwareInfo entries, which
        /// FindNewestSoftwareUpdaterAppVersion can rank.
        /// </summary>
        internal const string SfuSoftwareXmlUrl         = "https://www.vendor.example/download/software/updater/software/software_info.xml";

        // This list has all the devices/VID+PID combinations that we support. 
        internal static readonly List<Device> SupportedDevices = new List<Device>()
        {
            new Device() { VID = 0x483, PID = 0xA204, Name = "KAIROS (HPN-1)", DeviceType = DeviceType.STM32_DFU, Flags = DeviceFlags.OTP },
            new Device() { VID = 0x483, PID = 0xA220, Name = "KAIROS (HPN-1)", DeviceType = DeviceType.STM32_DFU, Flags = DeviceFlags.OTP },
            new Device() { VID = 0x403, PID = 0x6001, Name = "SLIDELINK PRO (HAD-4)", DeviceType = DeviceType.ESP32 },
            new Device() { VID = 0x483, PID = 0xDF11, Name = "HSM-1", DeviceType = DeviceType.STM32_DFU, Flags = DeviceFlags.FakeOTP },
            new Device() { VID = 0x483, PID = 0xDF11, Name = "HSM-2", DeviceType = DeviceType.STM32_DFU, Flags = DeviceFlags.FakeOTP },
            new Device() { VID = 0x483, PID = 0xDF11, Name = "HGN-10", DeviceType = DeviceType.STM32_DFU, Flags = DeviceFlags.FakeOTP },
            new Device() { VID = 0x483, PID = 0xDF11, Name = "HSN-2", DeviceType = DeviceType.STM32_DFU, Flags = DeviceFlags.FakeOTP },
            new Device() { VID = 0x403, PID = 0x6010, Name = "KAIROS 2 (HPN-2)", DeviceType = DeviceType.STM32_USART },
            new Device() { VID = 0x403, PID = 0x6010, Name = "KAIROS 2 Wi-Fi (HPN-2)", DeviceType = DeviceType.ESP32 },
            new Device() { VID = 0x483, PID = 0x5740, Name = "DSK-3", DeviceType = DeviceType.STM32_USART },
            new Device() { VID = 0x403, PID = 0x6001, Name = "SLIDELINK 3.0 (HAD-9)", DeviceType = DeviceType.ESP32 },
            new Device() { VID = 0x483, PID = 0x5740, Name = "HAD-3v3", DeviceType = DeviceType.STM32_USART },
            new Device() { VID = 0x483, PID = 0x5740, Name = "HAD-3v2", DeviceType = DeviceType.STM32_USART },
        };
    }
}
