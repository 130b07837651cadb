using System.Collections.Generic;
using Xunit;

namespace FirmwareUpdater.Tests
{
    public class VersionTests
    {
        [Fact]
        public void FindNewestSoftwareUpdaterAppVersion_ComparesVersionsByNumberAndPart()
        {
            var list = new List<AppSoftwareInfo>
            {
                new AppSoftwareInfo { Version = "2.9.0.0" },
                new AppSoftwareInfo { Version = "2.10" },
                new AppSoftwareInfo { Version = "2.10.0.1" },
            };

            Assert.Equal("2.10.0.1", Utility.FindNewestSoftwareUpdaterAppVersion(list));
            Assert.Equal("0.0.0.0", Utility.FindNewestSoftwareUpdaterAppVersion(new List<AppSoftwareInfo>()));
        }

        [Fact]
        public void FindLatestFirmware_TakesTheNewestVersionOrNoneFromAnEmptyList()
        {
            var list = new List<Firmware> { new Firmware { Version = "1.9" }, new Firmware { Version = "1.10" }, new Firmware { Version = "1.2" } };

            // Same requires the very instance list[1], version 1.10, which would lose to 1.9 under
            // a plain string comparison.
            Assert.Same(list[1], Utility.FindLatestFirmware(list));
            Assert.Null(Utility.FindLatestFirmware(new List<Firmware>()));
        }
    }
}
