/*
 * Plain data holder for a From and To pair, kept unparsed as strings.
 */
namespace FirmwareUpdater
{
    public class Range
    {
        public string From;
        public string To;
    }
}
