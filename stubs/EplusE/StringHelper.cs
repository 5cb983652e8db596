/*
 * Stand-in for the EplusE framework's string conversion helpers.
 */
using System.Globalization;
using System.Text;

namespace EplusE
{
    public static class StringHelper
    {
        public static bool ToBool(string text, bool defaultValue)
        {
            return bool.TryParse(text?.Trim(), out bool value) ? value : defaultValue;
        }

        public static int ToInt32(string text, int defaultValue)
        {
            return int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : defaultValue;
        }

        public static int ToInt(string text)
        {
            return ToInt32(text, 0);
        }

        /// <summary>
        /// The text the bytes hold, up to the first NUL.
        /// </summary>
        public static string ExtractStringContent(byte[] buffer)
        {
            int length = System.Array.IndexOf(buffer, (byte)0);
            return Encoding.ASCII.GetString(buffer, 0, length < 0 ? buffer.Length : length);
        }
    }
}
