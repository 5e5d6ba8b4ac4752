/*
 * Formats an 8-byte array as 16 uppercase hex characters, high nibble first; any other input gives
 * an empty string.
 */
namespace Talrotrolp.TerminalApiEx
{

    internal class StringUtil
    {
        public static string ToEightDigitHexString(byte[] data)
        {
            if (data == null || data.Length != 8)
                return string.Empty;

            string result       = string.Empty;
            char[] hexDigits    = new[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

            for (int i = 0; i < 8; ++i)
            {
                // For the byte 0x3C, the high nibble (0x30 >> 4 = 3) gives '3' and the low nibble
                // 0x0C gives 'C', which appends "3C".
                result += hexDigits[(data[i] & 0xF0) >> 4].ToString();
                result += hexDigits[(data[i] & 0x0F)     ].ToString();
            }

            return result;
        }
    }
}
