/*
 * Returns the length characters that follow the first occurrence of pattern in str, or an empty
 * string when pattern is absent.
 */
namespace FirmwareUpdater.FirmwareService.USART
{
    internal static class StringExtension
    {
        public static string SubstringAfterPattern(this string str, string pattern, int length)
        {
            if (str.Contains(pattern))
            {
                return str.Substring(str.IndexOf(pattern) + pattern.Length, length);
            }
            return "";
        }
    }
}
