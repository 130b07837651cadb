/*
 * Compatibility limits for one firmware, filled by WebService: From-To ranges plus include and
 * exclude lists.
 */
using System;
using System.Collections.Generic;

namespace FirmwareUpdater
{
    public class Targets
    {
        public List<Range> Ranges = new List<Range>();
        public List<string> Include = new List<string>();
        public List<string> Exclude = new List<string>();
    }
}
