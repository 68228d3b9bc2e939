using System;

namespace Zalvito.Data
{
    /// <summary>
    /// Byte array helpers for packing and unpacking protocol fields.
    /// </summary>
    public class Utils
    {
        /** nb of bits in byte **/
        private static readonly int BITS_IN_BYTE = 8;
        /** nb of bytes in int **/
        public static readonly int BYTES_IN_INT = 4;

        /**
		 * Extract an integer value of any length
		 * @param source
		 * 		byte array with the information
		 * @param offset
		 * 		where to read
		 * @param length
		 * 		nb of bytes to compose the integer
		 * @param reverse
		 * 		was the array in reverse order?
		 * @return
		 * 		the computed value
		 */
        public static int ExtractIntField(byte[] source, int offset, int length, bool reverse)
        {
            if (length < 0 || length > BYTES_IN_INT)
            {
                return 0;
            }

            int returnValue = 0;
            int shift = (length - 1) * BITS_IN_BYTE;

            if (reverse)
                for (int i = offset + length - 1; i >= offset; i--)
                {
                    returnValue |= ((source[i] & 0xFF) << shift);
                    shift -= BITS_IN_BYTE;
                }
            else
                for (int i = offset; i < offset + length; i++)
                {
                    returnValue |= ((source[i] & 0xFF) << shift);
                    shift -= BITS_IN_BYTE;
                }

            return returnValue;
        }
        /**
		 * Convert an array in a string
		 * @param value
		 * 		the array to convert
		 * @return
		 * 		the corresponding string
		 */
        public static string GetStringFromBytes(byte[] value)
        {
            if (value == null)
            {
                return "null";
            }
            string returnValue = "";
            foreach (byte b in value)
            {
                returnValue += b.ToString("X2");
            }
            return returnValue;
        }

        /// <summary>
        /// Reverse fills the target from the end of the source range. Otherwise Array.Copy throws
        /// if either range runs past its array.
        /// </summary>
        public static void PutArrayField(byte[] source, int sourceOffset, byte[] target, int targetOffset, int length, bool reverse)
        {
            if (reverse)
            {
                int pos = sourceOffset + length - 1;
                for (int i = targetOffset; i < targetOffset + length; i++)
                {
                    target[i] = source[pos];
                    pos--;
                }
            }
            else
            {
                System.Array.Copy(source, sourceOffset, target, targetOffset, length);
            }
        }

        /// <summary>
        /// Keeps the low 16 bits as four uppercase hex digits.
        /// </summary>
        public static String GetIntToHexadecimal(int i)
        {
            return String.Format("{0:X4}", (i & 0xFFFF));
        }
    }
}
