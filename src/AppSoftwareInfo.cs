/*
 * Holds one version string read from the updater's software list.
 */
using System;

namespace FirmwareUpdater
{
    public class AppSoftwareInfo
    {
        public string Version;
    }
}
