using System;
using System.Collections.Generic;

namespace FirmwareUpdater
{
    public class Firmware
    {
        public string Version;
        public string Status;
        public string MinUpdaterVersion;
        public string FileUrl;
        public DateTime Date;
        public Targets CompatibleTargets;
        public List<string> Changes = new List<string>();
    }
}
