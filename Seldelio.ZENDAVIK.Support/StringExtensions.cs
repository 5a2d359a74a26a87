using System.Text;

namespace Seldelio.ZENDAVIK.Support
{
    /// <summary>
    /// Extensions that turn fixed-size text fields from the device into printable strings.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Keeps the printable ASCII characters (0x20 to 0x7E) of s. With stopAtNull, the string
        /// ends at its first NUL, as a C string in a zero-padded field does.
        /// </summary>
        public static string PrintableASCIIString(this string s, bool stopAtNull)
        {
            if (s == null)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c == '\0' && stopAtNull)
                {
                    break;
                }
                if (c >= 0x20 && c <= 0x7E)
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads bytes as ASCII and keeps their printable characters, as the string form does.
        /// </summary>
        public static string PrintableASCIIString(this byte[] bytes, bool stopAtNull)
        {
            return PrintableASCIIString(Encoding.ASCII.GetString(bytes ?? new byte[0]), stopAtNull);
        }
    }
}
