/*
 * Holds one packet laid out as a one-byte opcode, a two-byte big-endian length and that many data
 * bytes, and converts between that layout and a byte array. BuildPacketFromBytes parses incoming
 * bytes, getBytes writes the same layout back, and the getters expose the parsed parts.
 */
namespace Zalvito.Data
{
    using System;

    public class VMUPacket
    {
        /** number of bytes for the length information **/
        private static readonly int NB_BYTES_LENGTH = 2;
        /** number of bytes for the opcode information **/
        private static readonly int NB_BYTES_OPCODE = 1;
        /** the offset for opcode info **/
        private static readonly int OFFSET_OPCODE = 0;
        /** the offset for length info **/
        private static readonly int OFFSET_LENGTH = OFFSET_OPCODE + NB_BYTES_OPCODE;
        /** the offset for the data **/
        private static readonly int OFFSET_DATA = OFFSET_LENGTH + NB_BYTES_LENGTH;
        /** the length of the data of a VM packet **/
        public static readonly int LENGTH_REQUIRED_INFORMATION = NB_BYTES_LENGTH + NB_BYTES_OPCODE;

        /// <summary>
        /// These are set only by the constructor. The data array is stored as passed, not copied,
        /// so later changes to it by the caller show through.
        /// </summary>
        private readonly int mLength;
        private readonly int mOpCode;
        private readonly byte[] mData;

        public VMUPacket(int opCode, int length, byte[] data)
        {
            this.mOpCode = opCode;
            this.mLength = length;
            this.mData = data;
        }

        public static VMUPacket BuildPacketFromBytes(byte[] data)
        {
            // Input shorter than three bytes, or a declared length longer than what follows the
            // header, yields a packet with opcode -1, length 0 and null data instead of an
            // exception.
            if (data.Length >= OFFSET_DATA)
            {
                int opCode = data[0];
                // Example: 04 00 02 AA BB gives opcode 4, length 2 and data AA BB. Any bytes after
                // the declared length are dropped.
                int length = ((data[OFFSET_LENGTH] & 0xFF) << 8) | ((data[OFFSET_LENGTH + 1] & 0xFF));
                if (length > data.Length - OFFSET_DATA)
                {
                    return new VMUPacket(-1, 0, null);
                }
                byte[] content = new byte[length];
                System.Array.Copy(data, OFFSET_DATA, content, 0, length);
                return new VMUPacket(opCode, length, content);
            }

            return new VMUPacket(-1, 0, null);
        }

        public byte[] getBytes()
        {
            // A length above 65535 keeps only its low 16 bits in the header, while the array is
            // still sized from the full value.
            byte[] value = new byte[mLength + OFFSET_DATA];
            value[OFFSET_OPCODE] = (byte)mOpCode;
            value[OFFSET_LENGTH] = (byte)(mLength >> 8);
            value[OFFSET_LENGTH + 1] = (byte)mLength;
            if (mData != null && mData.Length > 0)
            {
                Utils.PutArrayField(mData, 0, value, OFFSET_DATA, mLength, false);
            }
            return value;
        }

        public int GetOpCode()
        {
            return mOpCode;
        }

        public int GetLength()
        {
            return mLength;
        }

        public byte[] GetData()
        {
            return mData;
        }

        public byte GetFirstData()
        {
            // An empty data array gives 0, which cannot be told apart from a first data byte of 0.
            if (mData.Length > 0)
            {
                return mData[0];
            }
            return 0;
        }
    }
}
