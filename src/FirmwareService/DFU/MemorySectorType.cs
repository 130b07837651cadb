namespace FirmwareUpdater.FirmwareService.DFU
{
    /// <summary>
    /// Type of a memory sector of a DFU device
    /// </summary>
    public enum MemorySectorType
    {
        InternalFlash = 0,
        OptionBytes = 1,
        OTP = 2,
        DeviceFeature = 3,
        Other = 4,
    }
}
