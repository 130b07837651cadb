/*
 * Plain data holder pairing a step's Description with its ImageUrl string.
 */
namespace FirmwareUpdater
{
    public class InstructionStep
    {
        public string Description;
        public string ImageUrl;
    }
}
