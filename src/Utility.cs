/*
 * Shared helpers for the updater. A lazily created singleton keeps the downloaded device list.
 * UpdateDevicesList fetches it through WebService, drops entries that FillSupportedDevice cannot
 * match in SettingsInternal.SupportedDevices, and sorts each kept device's firmware newest first.
 * GetConnectedDevice then matches the attached device against that list. Static helpers compare
 * dotted version strings (the sorting and latest-version searches depend on this), walk the WPF
 * visual tree, format bytes as hex, and build a cached analytics client whose user Id comes from
 * the processor Id.
 */
using System;
using System.Windows.Media;
using System.Collections.Generic;
using FirmwareUpdater.FirmwareService;
using FirmwareUpdater.FirmwareService.DFU;
using Mixpanel;
using System.Management;
using System.Windows;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace FirmwareUpdater
{
    public class Utility
    {
        /// <summary>
        /// Lazy&lt;T&gt; builds the one instance on first access to Instance, and by default only
        /// one thread runs the factory.
        /// </summary>
        private static readonly Lazy<Utility> m_Instance = new Lazy<Utility>(() => new Utility());

        /// <summary>
        /// Cleared at the start of each refresh that passes the connection check and assigned only
        /// at its end, so a failed download leaves it null and readers must check for null.
        /// </summary>
        public List<DeviceElement> DevicesList { get; set; }
        public static Utility Instance
        {
            get
            {
                return m_Instance.Value;
            }
        }
        private Utility()
        {
        }
        
        public void UpdateDevicesList()
        {
            UpdateDevicesList(SettingsInternal.DevicesXmlUrl);
        }

        public void UpdateDevicesList(string url)
        {
            // When the server cannot be reached, the current list is kept untouched.
            if (!WebService.CheckConnection(url)) return;
            DevicesList = null;

            List<DeviceElement> devList = WebService.GetDevicesListFromXML(url);
            if (devList == null) return;
            // Unsupported items are collected here and removed after the loop, because removing
            // from devList while iterating over it would throw.
            List<DeviceElement> unsupportedList = new List<DeviceElement>();

            foreach (DeviceElement element in devList)
            {
                Device device = element as Device;
                if (device != null)
                {
                    if (!FillSupportedDevice(device))
                    {
                        unsupportedList.Add(element);
                        continue;
                    }
                    // The arguments are swapped, so the list is sorted newest first: "1.2",
                    // "1.10", "1.9" end up as "1.10", "1.9", "1.2".
                    device.FirmwareList.Sort(delegate (Firmware x, Firmware y) {
                        return CompareVersions(y.Version, x.Version);
                    });
                }
                else
                {
                    DeviceGroup group = element as DeviceGroup;
                    if (group != null)
                    {
                        List<DeviceElement> unsupportedSubdevicesList = new List<DeviceElement>();
                        foreach (Device subdevice in group.SubdevicesList)
                        {
                            if (!FillSupportedDevice(subdevice))
                            {
                                unsupportedSubdevicesList.Add(subdevice);
                                continue;
                            }
                            subdevice.FirmwareList.Sort(delegate (Firmware x, Firmware y) {
                                return CompareVersions(y.Version, x.Version);
                            });
                        }
                        // Unsupported subdevices leave the group, but the group itself stays even
                        // if none remain.
                        group.SubdevicesList.RemoveAll(item => unsupportedSubdevicesList.Contains(item));
                    }
                }
            }
            devList.RemoveAll(item => unsupportedList.Contains(item));

            DevicesList = devList;
        }

        /// <summary>
        /// The loop does not stop at the first match, so the last matching table entry decides
        /// DeviceType and Flags. Returns false when nothing matches.
        /// </summary>
        private static bool FillSupportedDevice(Device device)
        {
            bool found = false;
            foreach(Device supportedDevice in SettingsInternal.SupportedDevices)
            {
                if (device.Equals(supportedDevice))
                {
                    device.DeviceType   = supportedDevice.DeviceType;
                    device.Flags        = supportedDevice.Flags;
                    found               = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Searches only top-level Device entries, not subdevices inside groups, and returns the
        /// first one with the connected device's VID and PID, or null.
        /// </summary>
        public Device GetConnectedDevice()
        {
            Device connectedDevice = null;
            if (DevicesList == null)
            {
                return connectedDevice;
            }
            DeviceParams dfuParams = DfuFirmwareService.Instance.GetParamsFromConnectedDevice();
            connectedDevice = (Device)DevicesList.Find(x => x is Device && (x as Device).PID == dfuParams.PID && (x as Device).VID == dfuParams.VID);
            return connectedDevice;
        }

        /// <summary>
        /// Scans the whole list instead of relying on sort order. Only a strictly greater version
        /// replaces the current pick, so among equal versions the earliest entry is kept. Throws on
        /// null and returns null for an empty list.
        /// </summary>
        public static Firmware FindLatestFirmware(List<Firmware> firmwareList)
        {
            if (firmwareList == null)
            {
				throw new ArgumentNullException("firmwareList", "List is null");
            }
            if (firmwareList.Count == 0)
            {
				return null;
            }

            Firmware newestFirmware = firmwareList[0];
            if (firmwareList.Count > 1)
            {
                for (int i = 1; i < firmwareList.Count; ++i)
                {
					if(CompareVersions(firmwareList[i].Version, newestFirmware.Version) > 0)
					{
						newestFirmware = firmwareList[i];
					}
                }
            }
            return newestFirmware;
        }

        public static string FindNewestSoftwareUpdaterAppVersion(List<AppSoftwareInfo> softwareList)
        {
            // The starting value is also the result for a null or empty list, and an entry must be
            // strictly greater to replace it.
            string ret = "0.0.0.0";

            if (softwareList == null || softwareList.Count == 0)
            {
                return ret;
            }

            foreach(AppSoftwareInfo appSoftware in softwareList)
            {
                if(CompareVersions(appSoftware.Version, ret) > 0)
                {
                    ret = appSoftware.Version;
                }
            }

            return ret;
        }

        /// <summary>
        /// Starts from the child's parent, so the child itself is never returned even if it is a T.
        /// Returns null when the root is passed without a match.
        /// </summary>
        public static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);

            while(true)
            {
                if(parentObject == null) return null;

                //Check if the parent matches the type you're looking for
                T parent = parentObject as T;
                if(parent != null) return parent;

                //There's no match so take the parent again one step higher up
                parentObject = VisualTreeHelper.GetParent(parentObject);
            }
        }
        
        /// <summary>
        /// Compares dot-separated numeric parts from left to right and treats missing parts as 0:
        /// "1.2" equals "1.2.0", and "1.10" is greater than "1.9". Returns 1, -1 or 0. UInt32.Parse
        /// throws on a part that is not a plain number, such as "2b".
        /// </summary>
        public static int CompareVersions(string version1, string version2)
        {
            // Identical strings return 0 before any parsing, even when they are not numeric.
            if (version1.Equals(version2))
            {
                return 0;
            }

            string[] arr1 = version1.Split(new[] { '.' });
            string[] arr2 = version2.Split(new[] { '.' });

            int length = Math.Max(arr1.Length, arr2.Length);

            for (int i = 0; i < length; ++i)
            {
                uint x1 = 0;
                uint x2 = 0;
                
                if (i < arr1.Length)
                {
                    x1 = UInt32.Parse(arr1[i]);
                }
                if (i < arr2.Length) 
                {
                    x2 = UInt32.Parse(arr2[i]);
                }

                if (x1 > x2)
                {
                    return 1;
                }
                else if (x1 < x2)
                {
                    return -1;
                }
            }

            return 0;
        }
        
        public static string ByteArrayToHexString(byte[] array, bool showPrefix)
        {
            string str = "";

            if (array == null)
            {
                return str;
            }

            // The capacity allows three characters per byte, plus two more for the prefix. {0x0A,
            // 0xFF} gives "0x0A 0xFF" with the prefix and "0A FF" without; null gives "".
            var builder = new System.Text.StringBuilder(array.Length * (3 + (showPrefix ? 2 : 0)));
            bool first = true;

            foreach (byte b in array)
            {
                if (!first)
                {
                    builder.Append(" ");
                }
                else
                {
                    first = false;
                }
                if (showPrefix)
                {
                    builder.Append("0x");
                }
                builder.Append(b.ToString("X2"));
            }
            str = builder.ToString();
			return str;
        }

        /// <summary>
        /// Cached after the first call, so the OS query and the profile update happen once per
        /// process.
        /// </summary>
        private static MixpanelClient s_MixpanelClient;
        public static MixpanelClient GetMixpanelClient()
        {
            if (s_MixpanelClient != null) { return s_MixpanelClient; }

            s_MixpanelClient = new MixpanelClient(SettingsInternal.MixpanelToken);

            string userName = "User_";
            userName += GetDistinctId();

            string osCaption            = string.Empty;
            string osVersion            = string.Empty;
            // Keeps the first non-blank caption and the first non-blank version found among the
            // Win32_OperatingSystem instances.
            using (ManagementClass osManClass = new ManagementClass("Win32_OperatingSystem"))
            using (ManagementObjectCollection osInstances = osManClass.GetInstances())
            {
                foreach (ManagementObject obj in osInstances)
                {
                    using (obj)
                    {
                        if(string.IsNullOrWhiteSpace(osCaption))
                        {
                            osCaption               = obj.Properties["Caption"].Value.ToString();
                        }
                        if(string.IsNullOrWhiteSpace(osVersion))
                        {
                            osVersion               = obj.Properties["Version"].Value.ToString();
                        }
                    }
                }
            }
            string osBitness            = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            string updaterVersion       = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // The profile is keyed by the same distinct Id that forms the user name; the returned
            // task is not awaited.
            s_MixpanelClient.PeopleSetAsync(GetDistinctId(), new
            {
                ID              = GetDistinctId(),
                Name            = userName,
                OS_Caption      = osCaption,
                OS_Version      = osVersion,
                OS_Bitness      = osBitness,
                Updater_Version = updaterVersion
            });

            return s_MixpanelClient;
        }

        private static string s_DistinctId = string.Empty;
        /// <summary>
        /// Reads processorID from the first Win32_Processor instance only, then caches that
        /// string's hash code as lowercase hex.
        /// </summary>
        public static string GetDistinctId()
        {
            if (!string.IsNullOrEmpty(s_DistinctId)) { return s_DistinctId; }

            string processorId          = string.Empty;
            using (ManagementClass manClass = new ManagementClass("Win32_Processor"))
            using (ManagementObjectCollection instances = manClass.GetInstances())
            {
                foreach (ManagementObject obj in instances)
                {
                    using (obj)
                    {
                        if (string.IsNullOrWhiteSpace(processorId))
                        {
                            processorId = obj.Properties["processorID"].Value.ToString();
                            break;
                        }
                    }
                }
            }

            s_DistinctId = processorId.GetHashCode().ToString("x");
            return s_DistinctId;
        }
        

    }
}
