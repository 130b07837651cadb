/*
 * Finds the Windows serial port names of USB devices with a given vendor and product ID, using WMI
 * queries and the registry. LookUpUsbDeviceAddresses lists USB controller dependents and keeps the
 * device IDs that begin with USB or FTDI and whose VID_ and PID_ fields match. GetUsbDevices then
 * fetches each matching device's Win32_PnPEntity record. GetPortNames reads the PortName registry
 * value for each device ID, falls back to a COM number parsed from the caption, and drops
 * duplicates. GetPortName returns the first of these names, or an empty string when there are
 * none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;

namespace FirmwareUpdater.FirmwareService.USART
{
    class Utility
    {
        public static String GetPortName(UInt16 vid, UInt16 pid)
        {
            String result = String.Empty;
            var ports = GetPortNames(vid, pid);
            if (ports.Count > 0)
            {
                result = ports[0];
            }
            return result;
        }

        public static List<String> GetPortNames(UInt16 vid, UInt16 pid)
        {
            var result = new List<String>(2);
            var usbDevices = GetUsbDevices(vid, pid);
            foreach (var usbDevice in usbDevices)
            {
                // The registry lookup is tried first; the caption is parsed only when the registry
                // yields null, empty or whitespace.
                String portName = GetPortNameFromRegistry(usbDevice.GetPropertyValue("DeviceID") as String);
                if (String.IsNullOrWhiteSpace(portName))
                {
                    portName = GetPortNameFromCaption(usbDevice.GetPropertyValue("Caption") as String);
                }
                if (!String.IsNullOrWhiteSpace(portName) && !result.Contains(portName))
                {
                    result.Add(portName);
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the PortName value under
        /// HKLM\System\CurrentControlSet\Enum\&lt;deviceId&gt;\Device Parameters. A blank device
        /// ID, a missing key or a non-string value gives an empty or null result, and GetPortNames
        /// treats both the same way.
        /// </summary>
        private static String GetPortNameFromRegistry(String deviceId)
        {
            String portName = String.Empty;
            if (!String.IsNullOrWhiteSpace(deviceId))
            {
                var deviceParametersId = deviceId + @"\Device Parameters";
                using (var systemKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("System"))
                using (var enumKey = systemKey.OpenSubKey(@"CurrentControlSet\Enum"))
                using (var registryKey = enumKey.OpenSubKey(deviceParametersId))
                {
                    if (registryKey != null)
                    {
                        portName = registryKey.GetValue("PortName") as String;
                    }
                }
            }
            return portName;
        }

        /// <summary>
        /// Takes the run of digits right after the first COM and rebuilds the name from the parsed
        /// number, so leading zeros are dropped. Example: Port (COM07) gives COM7. COM followed by
        /// no digits gives an empty substring, Int32.Parse throws, the catch leaves port at -1, and
        /// the result is empty.
        /// </summary>
        private static String GetPortNameFromCaption(String caption)
        {
            if (!String.IsNullOrWhiteSpace(caption) && caption.Contains("COM"))
            {
                int port = -1;
                int firstCharacterPosition = caption.IndexOf("COM") + "COM".Length;
                int length = 0;
                while (firstCharacterPosition + length < caption.Length && Char.IsDigit(caption[firstCharacterPosition + length]))
                {
                    length++;
                }
                try
                {
                    port = Int32.Parse(caption.Substring(firstCharacterPosition, length), NumberStyles.Integer);
                }
                catch (Exception)
                {

                }
                if (port >= 0)
                {
                    return "COM" + port.ToString();
                }
            }
            return String.Empty;
        }

        public static IList<ManagementBaseObject> GetUsbDevices(UInt16 vid, UInt16 pid)
        {
            IList<String> devices = LookUpUsbDeviceAddresses(vid, pid);
            var devicesWmiRecord = new List<ManagementBaseObject>();
            foreach (String address in devices)
            {
                // The address keeps the leading quote from the Dependent reference, which is why
                // it is inserted into the WQL text without adding quotes.
                using (var records = QueryMi($"SELECT Description,Caption,DeviceID,PNPDeviceID,Manufacturer FROM Win32_PnPEntity WHERE PNPDeviceID = {address}"))
                {
                    foreach (var record in records)
                    {
                        devicesWmiRecord.Add(record);
                    }
                }
            }

            return devicesWmiRecord;
        }
        public static IList<String> LookUpUsbDeviceAddresses(UInt16 vid, UInt16 pid)
        {
            var addresses = new List<String>();

            using (var controllerDevices = QueryMi("SELECT Dependent FROM Win32_USBControllerDevice"))
            {
                foreach (var record in controllerDevices)
                {
                    var deviceId = (String)record.GetPropertyValue("Dependent");
                    // Keeps only the text after the first DeviceID=, including its opening quote,
                    // which is why the prefix checks below start with a quote character.
                    deviceId = deviceId.Split(new String[] { "DeviceID=" }, 2, StringSplitOptions.None)[1];
                    if (deviceId.StartsWith("\"USB") || deviceId.StartsWith("\"FTDI"))
                    {
                        // An ID that lacks VID_ or PID_ parses as 0, so it matches only when 0 was
                        // requested.
                        if (GetVID(deviceId) == vid &&
                            GetPID(deviceId) == pid)
                        {
                            addresses.Add(deviceId);
                        }
                    }
                }
            }

            return addresses;
        }

        /// <summary>
        /// Runs a WQL query and returns the result collection; the callers here wrap it in using so
        /// that it is disposed.
        /// </summary>
        public static ManagementObjectCollection QueryMi(String query)
        {
            using (var mos = new ManagementObjectSearcher(query))
            {
                return mos.Get();
            }
        }

        /// <summary>
        /// Parses the four characters after VID_ as hex, so VID_1A2B gives 0x1A2B. Returns 0 when
        /// the pattern is absent, and non-hex characters make UInt16.Parse throw FormatException.
        /// </summary>
        public static UInt16 GetVID(String pnpAddress)
        {
            const String vidPattern = "VID_";

            UInt16 vid = 0x0;
            var vidString = pnpAddress.SubstringAfterPattern(vidPattern, 4);

            if (!String.IsNullOrEmpty(vidString))
            {
                // Its returns 4 hex digits
                vid = UInt16.Parse(vidString, NumberStyles.HexNumber);
            }

            return vid;
        }

        /// <summary>
        /// Same parsing as GetVID, applied to the PID_ field.
        /// </summary>
        public static UInt16 GetPID(String pnpAddress)
        {
            const String pidPattern = "PID_";

            UInt16 pid = 0x0;
            var pidString = pnpAddress.SubstringAfterPattern(pidPattern, 4);
            if (!String.IsNullOrEmpty(pidString))
            {
                // Its returns 4 hex digits
                pid = UInt16.Parse(pidString, NumberStyles.HexNumber);
            }

            return pid;
        }
    }
}
