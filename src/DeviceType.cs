namespace FirmwareUpdater
{
    public enum DeviceType
    {
        Unknown,
        STM32_DFU,
        ESP32,
        STM32_USART,
    }
}
