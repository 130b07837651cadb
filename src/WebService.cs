/*
 * Downloads and parses the updater's XML data and other web resources. GetDevicesListFromXML loads
 * the device list and turns each "device" or "device_group" child of the root into a Device or
 * DeviceGroup. Both are built on GetDeviceElementFromXml, which drops entries that need a newer
 * updater than the running assembly version. Parse errors are caught at each level, so a broken
 * entry disappears instead of failing the whole list. The other methods probe URLs, download
 * files, bytes or images, and read the list of published updater versions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Net;
using System.Drawing;
using System.Xml.Linq;
using System.Linq;
using System.Globalization;

namespace FirmwareUpdater
{
    public class WebService
    {
        /// <summary>
        /// Returns null when the address does not end in .xml or loading fails; otherwise returns
        /// the parsed devices and groups in document order.
        /// </summary>
        public static List<DeviceElement> GetDevicesListFromXML(string xmlAddress)
        {
            // Path.GetExtension works on the URL's last segment, and the comparison is
            // case-sensitive, so ".XML" is rejected.
            if (!Path.GetExtension(xmlAddress).Equals(".xml"))
            {
                return null;
            }

            
            List<DeviceElement> retList = null;
            try
            {
                retList = new List<DeviceElement>();
                // A load failure lands in the catch below and returns null rather than a partial
                // list.
                XDocument xmlDoc = XDocument.Load(xmlAddress);
                // Only direct children of the root are read; the root's own name is not checked.
                foreach (XElement el in xmlDoc.Root.Elements()) 
                {
                    DeviceElement newDevice = null;
                    string elementName = el.Name.ToString();
                    if(elementName.Equals("device")) 
                    { 
                        newDevice = GetDeviceFromXml(el); 
                    }
                    else if (elementName.Equals("device_group"))
                    {
                        newDevice = GetDeviceGroupFromXml(el);
                    }
                    // Unknown element names and entries the parsers reject are skipped silently.
                    if (newDevice != null)
                    {
                        retList.Add(newDevice);
                    }
                }
            }
            catch (Exception)
            {
                retList = null;
            }
            return retList;
        }

        /// <summary>
        /// Names of elements and attributes in the device XML, nested by the node that carries
        /// them.
        /// </summary>
        private static class XmlTags
        {
            public const string RootName = "devices";

            public static class DeviceElement
            {
                public static class Elements
                {
                    public const string Thumbnail       = "thumbnail_url";
                    public const string MinSfuVersion   = "min_sfu_version";
                }
                public static class Attributes
                {
                    public const string Name            = "name";
                }
            }
            public static class Device
            {
                public const string Name = "device";

                public static class Attributes
                {
                    public const string PID         = "pid";
                    public const string VID         = "vid";
                    public const string DevType     = "dev_type";
                }
            }
            public static class DeviceGroup
            {
                public const string Name = "device_group";
            }

            public static class Firmware
            {
                public const string Name = "firmware";

                public static class Attributes
                {
                    public const string Version = "version";
                    public const string Status = "status";
                    public const string MinSfuVersion = "min_sfu_version";
                    public const string Date = "date";
                }
                public static class Elements
                {
                    public const string FileUrl = "file_url";
                }
            }
            public static class Targets
            {
                public const string Name = "targets";

                public static class Elements
                {
                    public const string FromTo = "from_to";
                    public const string Include = "include";
                    public const string Exclude = "exclude";
                }
            }
            public static class ChangeList
            {
                public const string Name = "changes_list";
                public const string Item = "item";
            }
            public static class Aliases
            {
                public const string Name = "aliases";
                public const string Item = "alias";
            }
            public static class Instruction
            {
                public const string Name = "instruction";
            }
            public static class Step
            {
                public const string Name = "step";

                public static class Elements
                {
                    public const string Image = "image";
                    public const string Description = "description";
                }
            }
        }

        /// <summary>
        /// Separators for the from_to, include and exclude lists; a sequence such as ", " leaves an
        /// empty piece between its two characters.
        /// </summary>
        private static readonly char[] SplitChars = new char[] { ' ', ',', ';', '/', '|' };
        /// <summary>
        /// Accepted firmware date layouts, all day first, then month, then a four-digit year,
        /// separated by dots or dashes; any other layout leaves the date unset.
        /// </summary>
        private static readonly string[] DateFormats = new string[] { "dd.MM.yyyy", "d.MM.yyyy", "d.M.yyyy", "dd-MM-yyyy", "d-MM-yyyy", "d-M-yyyy" };
        /// <summary>
        /// Version of the running updater, checked against each entry's min_sfu_version.
        /// </summary>
        private static readonly string CurrentSfuVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        private static DeviceElement GetDeviceElementFromXml(XElement xmlDeviceElement)
        {
            DeviceElement retDeviceElement = null;
            try
            {
                string minSfuVersion = xmlDeviceElement.Element(XmlTags.DeviceElement.Elements.MinSfuVersion)?.Value
                    ?? "1.0.0.0";
                if(Utility.CompareVersions(CurrentSfuVersion, minSfuVersion) < 0)
                {
                    return null;
                }

                retDeviceElement = new DeviceElement();
                // The name attribute is required; when it is missing, Value throws and the catch
                // returns null for the whole entry.
                retDeviceElement.Name = xmlDeviceElement.Attribute(XmlTags.DeviceElement.Attributes.Name).Value;
                retDeviceElement.ThumbnailUrl = xmlDeviceElement.Element(XmlTags.DeviceElement.Elements.Thumbnail)?.Value 
                    ?? "";

                IEnumerable<XElement> instructionSteps = xmlDeviceElement
                    .Element(XmlTags.Instruction.Name)?.Elements(XmlTags.Step.Name);
                if (instructionSteps != null)
                {
                    foreach (XElement stepNode in instructionSteps)
                    {
                        InstructionStep step = new InstructionStep
                        {
                            Description = stepNode.Element(XmlTags.Step.Elements.Description).Value.Replace("\\n", Environment.NewLine),
                            ImageUrl = stepNode.Element(XmlTags.Step.Elements.Image)?.Value ?? ""
                        };
                        retDeviceElement.InstructionSteps.Add(step);
                    }
                }
            }
            catch (Exception)
            {
                retDeviceElement = null;
            }
            return retDeviceElement;
        }
       
        /// <summary>
        /// A "0x" or "0X" prefix selects hex, otherwise decimal, so "0x1A" and "26" both give 26.
        /// Values above 65535 or with bad digits throw, and the caller's catch turns that into a
        /// dropped device.
        /// </summary>
        private static ushort ParseUInt16(string value)
        {
            ushort ret;
            if (value.StartsWith("0x") || value.StartsWith("0X"))
            {
                ret = Convert.ToUInt16(value, 16);
            }
            else
            {
                ret = Convert.ToUInt16(value);
            }
            return ret;
        }

        /// <summary>
        /// Matching ignores case, and names containing an underscore are also accepted without it;
        /// blank or unknown text gives DeviceType.Unknown.
        /// </summary>
        private static DeviceType ParseDeviceType(string value)
        {
            DeviceType ret = DeviceType.Unknown;
            if (!String.IsNullOrWhiteSpace(value))
            {
                switch (value.ToLowerInvariant())
                {
                    case "esp32":           ret = DeviceType.ESP32;         break;
                    case "stm32dfu":        ret = DeviceType.STM32_DFU;     break;
                    case "stm32_dfu":       ret = DeviceType.STM32_DFU;     break;
                    case "stm32usart":      ret = DeviceType.STM32_USART;   break;
                    case "stm32_usart":     ret = DeviceType.STM32_USART;   break;
                }
            }
            return ret;
        }

        private static Device GetDeviceFromXml(XElement xmlDeviceNode)
        {
            Device retDevice;
            try
            {
                DeviceElement deviceElement = GetDeviceElementFromXml(xmlDeviceNode);
                if (deviceElement == null)
                {
                    return null;
                }

                // Built from the parsed element; name and thumbnail are then set again from this
                // node.
                retDevice = new Device(deviceElement);

                // pid, vid and name are required: a missing attribute throws, and the whole device
                // becomes null.
                retDevice.PID               = ParseUInt16(   xmlDeviceNode.Attribute(XmlTags.Device.Attributes.PID)     .Value);
                retDevice.VID               = ParseUInt16(   xmlDeviceNode.Attribute(XmlTags.Device.Attributes.VID)     .Value);
                retDevice.Name              =                xmlDeviceNode.Attribute(XmlTags.DeviceElement.Attributes.Name)    .Value;
                // dev_type is optional, and for supported devices Utility.FillSupportedDevice
                // later overwrites it with the table's type.
                retDevice.DeviceType        = ParseDeviceType(xmlDeviceNode.Attribute(XmlTags.Device.Attributes.DevType) ?.Value);
                retDevice.ThumbnailUrl      =                xmlDeviceNode.Element(XmlTags.DeviceElement.Elements.Thumbnail)?.Value ?? "";

                IEnumerable<XElement> aliases = xmlDeviceNode.Element(XmlTags.Aliases.Name)?.Elements(XmlTags.Aliases.Item);
                if (aliases != null)
                {
                    foreach (XElement aliasNode in aliases)
                    {
                        string alias = aliasNode.Value;
                        // Blank aliases are skipped.
                        if (!String.IsNullOrWhiteSpace(alias))
                        {
                            retDevice.Aliases.Add(alias);
                        }
                    }
                }

                // Each firmware child becomes one Firmware in document order; Utility later sorts
                // them newest first.
                IEnumerable<XElement> firmwares = xmlDeviceNode.Elements(XmlTags.Firmware.Name);
                if (firmwares != null)
                {
                    foreach (XElement firmwareNode in firmwares)
                    {
                        Firmware firmware = new Firmware();

                        firmware.Version            =       firmwareNode.Attribute(  XmlTags.Firmware.Attributes.Version)       ?.Value   ?? "";
                        firmware.Status             =       firmwareNode.Attribute(  XmlTags.Firmware.Attributes.Status)        ?.Value   ?? "stable";
                        firmware.MinUpdaterVersion  =       firmwareNode.Attribute(  XmlTags.Firmware.Attributes.MinSfuVersion) ?.Value   ?? "1.0.0.0";

                        string dateStr              =       firmwareNode.Attribute(  XmlTags.Firmware.Attributes.Date)          ?.Value   ?? "";
                        DateTime dateTime;
                        // A date that is missing or fits none of DateFormats leaves Date at its
                        // default.
                        if (!String.IsNullOrWhiteSpace(dateStr) && DateTime.TryParseExact(dateStr, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime))
                        {
                            firmware.Date = dateTime;
                        }

                        Targets targets  = new Targets();
                        // Targets tag may not exist if no targets are specified
                        XElement targetsElement = firmwareNode   .Element(XmlTags.Targets.Name);
                        if(targetsElement != null)
                        {
                            string fromToStr            = targetsElement .Element(XmlTags.Targets.Elements.FromTo)          ?.Value   ?? "";
                            if (!String.IsNullOrWhiteSpace(fromToStr))
                            {
                                string[] fromTos = fromToStr.Split(SplitChars);
                                foreach (string fromTo in fromTos)
                                {
                                    // Each piece must split into exactly two parts on '-' or it is
                                    // skipped. "1.0-1.5, 2.0-2.3" gives two ranges, while the
                                    // empty piece between ',' and ' ' gives none, and so does
                                    // "1-2-3".
                                    string[] fromToParts = fromTo.Split(new[] { '-' });
                                    if (fromToParts.Length == 2)
                                    {
                                        Range range = new Range();
                                        range.From = fromToParts[0];
                                        range.To = fromToParts[1];

                                        targets.Ranges.Add(range);
                                    }
                                }
                            }

                            string includeStr           = targetsElement.Element(XmlTags.Targets.Elements.Include)          ?.Value   ?? "";
                            if (!String.IsNullOrWhiteSpace(includeStr))
                            {
                                // Include and exclude keep every piece, empty ones included;
                                // without a value they stay as the empty lists Targets starts
                                // with.
                                targets.Include = new List<string>(includeStr.Split(SplitChars));
                            }

                            string excludeStr           = targetsElement.Element(XmlTags.Targets.Elements.Exclude)          ?.Value   ?? "";
                            if(!String.IsNullOrWhiteSpace(excludeStr))
                            {
                                targets.Exclude = new List<string>(excludeStr.Split(SplitChars));
                            }
                        }

                        // Assigned even when the targets element is absent, so CompatibleTargets
                        // holds empty lists rather than null.
                        firmware.CompatibleTargets = targets;

                        // Change list
                        foreach (XElement item in firmwareNode.Elements(XmlTags.ChangeList.Name).Elements(XmlTags.ChangeList.Item))
                        {
                            string changeItem = item.Value;
                            firmware.Changes.Add(changeItem);
                        }
                        // file_url is required; without it Value throws and the whole device is
                        // dropped, not just this firmware.
                        firmware.FileUrl = firmwareNode.Element(XmlTags.Firmware.Elements.FileUrl).Value;

                        retDevice.FirmwareList.Add(firmware);
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (Exception)
            {
                // Anything parsed so far for this device is discarded.
                retDevice = null;
            }

            return retDevice;
        }

        private static DeviceGroup GetDeviceGroupFromXml(XElement xmlDeviceGroupNode)
        {
            DeviceGroup retDeviceGroup = null;
            try
            {
                DeviceElement deviceElement = GetDeviceElementFromXml(xmlDeviceGroupNode);
                if (deviceElement == null)
                {
                    return null;
                }

                retDeviceGroup = new DeviceGroup(deviceElement);

                // Each nested device is parsed on its own: a failing subdevice is skipped while
                // the group is kept, even if no subdevices remain.
                IEnumerable<XElement> subdevices = xmlDeviceGroupNode.Elements(XmlTags.Device.Name);
                if (subdevices != null)
                {
                    foreach (XElement deviceNode in subdevices)
                    {
                        Device device = GetDeviceFromXml(deviceNode);
                        if(device != null)
                        {
                            retDeviceGroup.SubdevicesList.Add(device);
                        }
                    }
                }
            }
            catch (Exception)
            {
                retDeviceGroup = null;
            }

            return retDeviceGroup;
        }

        public static List<AppSoftwareInfo> GetAppSoftwareList()
        {
            // Unlike the device list, load and parse errors are not caught here and reach the
            // caller.
            IEnumerable<XElement> elements = XElement.Load(SettingsInternal.SfuSoftwareXmlUrl).Elements();
            // Count enumerates the children once to size the list before the loop reads them
            // again.
            List<AppSoftwareInfo> ret = new List<AppSoftwareInfo>(elements.Count());
            foreach (XElement el in elements)
            {
                AppSoftwareInfo appSoftwareInfo = new AppSoftwareInfo();
                appSoftwareInfo.Version = el.Attribute(XmlTags.Firmware.Attributes.Version)?.Value ?? "0.0.0.0";
                ret.Add(appSoftwareInfo);
            }
            return ret;
        }

        public static bool CheckConnection(string url)
        {
            return CheckConnection(url, 2000);
        }

        /// <summary>
        /// True only for HTTP 200. Error statuses make GetResponse throw, and those, timeouts and
        /// bad URLs all give false. Redirects are followed by default, and the current user's
        /// default network credentials are sent.
        /// </summary>
        public static bool CheckConnection(string url, int timeout)
        {
            bool isConnected;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.KeepAlive = false;
                request.Timeout = timeout;
                request.Credentials = CredentialCache.DefaultNetworkCredentials;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    isConnected = response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception)
            {
                isConnected = false;
            }

            return isConnected;
        }

        public static void SaveFileFromUrl(string url, string fileName)
        {
            // Errors are not caught here, so download failures reach the caller.
            using (WebClient client = new WebClient())
            {
                client.DownloadFile(url, fileName);
            }
        }

        /// <summary>
        /// Returns the response body as bytes, or null on any failure.
        /// </summary>
        public static byte[] GetDataFileFromUrl(string url)
        {
            byte[] retFile = null;
            try
            {
                using (WebClient client = new WebClient())
                {
                    retFile = client.DownloadData(url);
                }
            }
            catch
            {
                retFile = null;
            }
            return retFile;
        }

        /// <summary>
        /// Returns null on any request or decoding failure.
        /// </summary>
        public static Image GetImageFromUrl(string url)
        {
            Image retImage = null;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.KeepAlive = false;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                {
                    // The image reads its stream for as long as it lives: a copy in memory outlives the response
                    var imageStream = new MemoryStream();
                    stream.CopyTo(imageStream);
                    retImage = Image.FromStream(imageStream);
                }
            }
            catch
            {
                retImage = null;
            }
            return retImage;
        }

        /// <summary>
        /// Redirects are not followed, so a redirect answer gives false; only 200 counts. Create
        /// runs before the try, so a URL it rejects throws to the caller instead of returning
        /// false.
        /// </summary>
        public static bool UrlExists(string url)
        {
            bool retResult;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "HEAD";
            request.Timeout = 5000;
            request.AllowAutoRedirect = false;

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    retResult = response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch
            {
                retResult = false;
            }
            return retResult;
        }
    }
}
