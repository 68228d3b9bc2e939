using System.Text;
using Zalvito.Data;

namespace Net.Galvonix.CSL
{
    /// <summary>
    /// Big-endian integer fields and hex dumps of byte buffers.
    /// </summary>
    public static class CSLUtility
    {
        /// <summary>
        /// Reads an unsigned big-endian integer of length bytes.
        /// </summary>
        public static int ToIntBE(byte[] data, int offset, int length)
        {
            return Utils.ExtractIntField(data, offset, length, false);
        }

        /// <summary>
        /// Writes the low length bytes of value big-endian, so a negative value is stored in two's
        /// complement.
        /// </summary>
        public static void WriteIntBE(int value, byte[] buf, int offset, int length)
        {
            for (int i = length - 1; i >= 0; i--)
            {
                buf[offset + i] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }

        public static string ToHexString(byte[] buf, int offset, int length, string separator)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = offset; i < offset + length; i++)
            {
                if (i > offset)
                    builder.Append(separator);
                builder.Append(buf[i].ToString("X2"));
            }
            return builder.ToString();
        }
    }
}
