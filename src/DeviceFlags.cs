using System;

namespace FirmwareUpdater
{
    [Flags]
    public enum DeviceFlags
    {
        None    = 0,
        OTP     = 1,
        FakeOTP = 2,
    }
}
