/*
 * Describes one USB device, built either from a VID, PID and serial port name or by parsing a
 * device path and a location-info string. The path gives VID and PID as hex numbers plus an Id
 * taken from between '#' separators. The location string gives Port and Hub numbers. Equals and
 * GetHashCode use the same fields, so entries can be compared and used as set or dictionary keys.
 */
using System;

namespace FirmwareUpdater
{
    public class DeviceEntry
    {
        public uint Index;
        public string DevicePath
        {
            get { return m_DevicePath; }
            // Uppercasing means the searches for "VID_" and "PID_" also find lowercase tags, and
            // two paths that differ only in case compare equal.
            private set { m_DevicePath = value.ToUpperInvariant(); }
        }
        public UInt16 VID { get; private set; }
        public UInt16 PID { get; private set; }
        public string Id { get; private set; }
        public UInt32 Port { get; private set; }
        public UInt32 Hub { get; private set; }

        /// <summary>
        /// Starts empty so that entries built from a serial port still have a non-null path for
        /// Equals, GetHashCode and ToString.
        /// </summary>
        private string m_DevicePath = String.Empty;

        public string SerialPortName = String.Empty;
        /// <summary>
        /// Port, Hub and Id keep their defaults here; only the other constructor fills them.
        /// </summary>
        public DeviceEntry(UInt16 vid, UInt16 pid, string serialPortName)
        {
            VID             = vid;
            PID             = pid;
            SerialPortName  = serialPortName;
        }

        /// <summary>
        /// Each parse step is skipped when its source is blank, and any value that cannot be found
        /// or parsed stays at 0 or null.
        /// </summary>
        public DeviceEntry(string devicePath, string deviceLocationInfo)
        {
            DevicePath = devicePath;
            if (!String.IsNullOrWhiteSpace(DevicePath))
            {
                ParseVid();
                ParsePid();
                ParseId();
            }

            if (!String.IsNullOrWhiteSpace(deviceLocationInfo))
            {
                ParsePort(deviceLocationInfo);
                ParseHub(deviceLocationInfo);
            }
        }

        /*
            "\\\\?\\USB#VID_0483#SG13LNB065#{884b96c3-56c9-11d1-b942-00c04fd911b1}\\MI_00#7&D260DD3&0&0000#{dee824ef-729b-4a0e-9c14-b7117d33a817}"
         */
        private void ParseVid()
        {
            string vidTag           = "VID_";
            int vidTagIndex         = DevicePath.IndexOf(vidTag);
            if (vidTagIndex == -1) { return; }

            vidTagIndex            += vidTag.Length;

            UInt16 vid;
            // Exactly four characters after the tag are read as hex, so "VID_1A2B" gives 0x1A2B.
            if (UInt16.TryParse(DevicePath.Substring(vidTagIndex, 4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out vid))
            {
                VID = vid;

            }
        }

        private void ParsePid()
        {
            string pidTag           = "PID_";
            int pidTagIndex         = DevicePath.IndexOf(pidTag);
            if (pidTagIndex == -1) { return; }

            pidTagIndex            += pidTag.Length;
            UInt16 pid;
            if (UInt16.TryParse(DevicePath.Substring(pidTagIndex, 4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out pid))
            {
                PID = pid;
            }
        }

        private void ParseId()
        {
            string pidTag   = "PID_";
            int pidTagIndex = DevicePath.IndexOf(pidTag);
            if (pidTagIndex == -1) { return; }

            pidTagIndex    += pidTag.Length;
            // The Id is the text between the first '#' after the PID tag and the next '#':
            // "USB#VID_1A2B&PID_3C4D#ABC123#{...}" gives "ABC123".
            pidTagIndex     = DevicePath.IndexOf("#", pidTagIndex);
            if (pidTagIndex == -1) { return; }

            ++pidTagIndex;
            int idIndex     = DevicePath.IndexOf("#", pidTagIndex);
            if (idIndex == -1) { return; }

            Id              = DevicePath.Substring(pidTagIndex, idIndex - pidTagIndex);
        }

        private void ParsePort(string locationInfo)
        {
            string portTag          = "Port_#";
            int portTagIndex        = locationInfo.IndexOf(portTag);
            if (portTagIndex == -1) { return; }

            portTagIndex           += portTag.Length;
            UInt32 port;
            // Four characters after the tag are read as a decimal number, so
            // "Port_#0003.Hub_#0001" gives Port 3 and, in ParseHub, Hub 1.
            if (UInt32.TryParse(locationInfo.Substring(portTagIndex, 4), out port))
            {
                Port = port;
            }
        }

        private void ParseHub(string locationInfo)
        {
            string hubTag           = "Hub_#";
            int hubTagIndex         = locationInfo.IndexOf(hubTag);
            if (hubTagIndex == -1) { return; }

            hubTagIndex            += hubTag.Length;
            UInt32 hub;
            if (UInt32.TryParse(locationInfo.Substring(hubTagIndex, 4), out hub))
            {
                Hub = hub;
            }
        }

        public override string ToString()
        {
            // VID and PID are printed as four uppercase hex digits, for example 0x1A2B.
            return "DeviceEntry = [Path: " + DevicePath + ", Index: " + Index + ", VID: 0x" + VID.ToString("X4") + ", PID: 0x" + PID.ToString("X4") + ", HW Id: " + Id + ", Port: " + Port + ", Hub: " + Hub + ", Serial Port: " + SerialPortName + "]";
        }

        public override bool Equals(object obj)
        {
            var item = obj as DeviceEntry;

            // Index and Id are not compared; the path comparison is ordinal, which works together
            // with the uppercasing setter.
            return (item != null && 
                    DevicePath      .Equals(item.DevicePath)    && 
                    VID             == item.VID                 && 
                    PID             == item.PID                 && 
                    Port            == item.Port                && 
                    Hub             == item.Hub                 && 
                    SerialPortName  .Equals(item.SerialPortName)
                    );
        }

        // override object.GetHashCode
        public override int GetHashCode()
        {
            unchecked // Overflow is fine, just wrap
            {
                int hash = 381472197;
                // Mixes exactly the fields Equals compares, so equal entries always hash alike.
                hash = hash * -1521134295 + DevicePath.GetHashCode();
                hash = hash * -1521134295 + VID.GetHashCode();
                hash = hash * -1521134295 + PID.GetHashCode();
                hash = hash * -1521134295 + Port.GetHashCode();
                hash = hash * -1521134295 + Hub.GetHashCode();
                hash = hash * -1521134295 + SerialPortName.GetHashCode();
                return hash;
            }
        }
    }
}
