/*
 * Builds the byte frames of a command protocol and holds its command ids, event ids and hex
 * helpers for logs. Each frame has an eight-byte header: start byte, protocol version, flags,
 * payload length, big-endian vendor id and big-endian command id. The payload follows, and one XOR
 * check byte is appended when the check flag is set. The shorter Frame overloads all end in the
 * five-argument one, which fills in flags 0 and takes the length from the payload.
 */
namespace Zalvito.Data
{
    public class Gaia
    {
        public static readonly int LIBRARY_VERSION = 1000022;

        public static readonly int VENDOR_CSR = 10;

        // フレーム構造.
        public static readonly int OFFS_SOF = 0;
        public static readonly int OFFS_VERSION = 1;
        public static readonly int OFFS_FLAGS = 2;
        public static readonly int OFFS_PAYLOAD_LENGTH = 3;
        /// <summary>
        /// Static readonly fields are initialized in textual order, so each derived offset must
        /// stay below the fields it reads. The results are vendor id at 4, command id at 6 and
        /// payload at 8.
        /// </summary>
        public static readonly int OFFS_VENDOR_ID = OFFS_PAYLOAD_LENGTH + 1;
        public static readonly int OFFS_VENDOR_ID_H = OFFS_VENDOR_ID;
        public static readonly int OFFS_VENDOR_ID_L = OFFS_VENDOR_ID + 1;
        public static readonly int OFFS_COMMAND_ID = OFFS_VENDOR_ID + 2; // OFFS_VENDOR_ID + SIZE_VENDOR_ID
        public static readonly int OFFS_COMMAND_ID_H = OFFS_COMMAND_ID;
        public static readonly int OFFS_COMMAND_ID_L = OFFS_COMMAND_ID + 1;
        public static readonly int OFFS_PAYLOAD = OFFS_COMMAND_ID + 2; // OFFS_COMMAND_ID + SIZE_COMMAND

        /// <summary>
        /// The payload length is written into a single header byte, and Frame returns null for any
        /// longer payload instead of building a frame.
        /// </summary>
        public static readonly int MAX_PAYLOAD = 254;
        public const int MAX_PACKET = 270;

        public const byte SOF = 0xFF;

        /// <summary>
        /// Bit 15 of a 16-bit command id is kept apart from the command number. For example, 0xC001
        /// &amp; COMMAND_MASK gives 0x4001, and 0xC001 &amp; ACK_MASK is nonzero.
        /// </summary>
        public const int COMMAND_MASK = 0x7FFF; // マスク
        public const int ACK_MASK = 0x8000; // ACKフラグ

        public const int COMMAND_DFU_BEGIN = 0x0631;
        public const int COMMAND_DFU_WRITE = 0x0632;
        public const int COMMAND_DFU_COMMIT = 0x0633;

        public const int COMMAND_VM_UPGRADE_CONNECT = 0x0640;
        public const int COMMAND_VM_UPGRADE_DISCONNECT = 0x0641;
        public const int COMMAND_VM_UPGRADE_CONTROL = 0x0642;
        public const int COMMAND_VM_UPGRADE_DATA = 0x0643;

        public const int COMMAND_REGISTER_NOTIFICATION = 0x4001;
        public const int COMMAND_EVENT_NOTIFICATION = 0x4003;
        public const int COMMAND_GET_NOTIFICATION = 0x4081;
        public const int COMMAND_CANCEL_NOTIFICATION = 0x4002;

        /// <summary>
        /// Members take the implicit values 0 to 18 in the order listed. RegisterNotification sends
        /// that value as the payload byte, so reordering or inserting members changes what goes on
        /// the wire.
        /// </summary>
        public enum EventId
        {
            START, RSSI_LOW_THRESHOLD, RSSI_HIGH_THRESHOLD, BATTERY_LOW_THRESHOLD,
            BATTERY_HIGH_THRESHOLD, DEVICE_STATE_CHANGED, PIO_CHANGED, DEBUG_MESSAGE,
            BATTERY_CHARGED, CHARGER_CONNECTION, CAPSENSE_UPDATE, USER_ACTION,
            SPEECH_RECOGNITION, AV_COMMAND, REMOTE_BATTERY_LEVEL, KEY,
            DFU_STATE, UART_RECEIVED_DATA, VMU_PACKET
        };

        public static readonly int FLAG_CHECK = 0x01;

        private static readonly int PROTOCOL_VERSION = 1;

        private static readonly byte DEFAULT_FLAGS = 0;

        public static byte[] Frame(int vendor_id, int command_id, byte[] payload, int payload_length, byte flags)
        {
            // A frame is refused only for its length. payload must hold at least payload_length
            // bytes, and it may be null only when payload_length is 0.
            if (payload_length > MAX_PAYLOAD)
                return null;
            bool check = (flags & FLAG_CHECK) != 0;
            // Example: a two-byte payload with the check flag gives 2 + 8 + 1 = 11 bytes, with the
            // check byte at index 10.
            int length = payload_length + OFFS_PAYLOAD + (check ? 1 : 0);

            byte[] frame = new byte[length];

            frame[OFFS_SOF] = SOF;
            frame[OFFS_VERSION] = (byte)PROTOCOL_VERSION;
            frame[OFFS_FLAGS] = flags;
            frame[OFFS_PAYLOAD_LENGTH] = (byte)payload_length;
            // Ids go out high byte first and only their low 16 bits are kept, so command 0x4001
            // becomes 0x40, 0x01.
            frame[OFFS_VENDOR_ID_H] = (byte)(vendor_id >> 8);
            frame[OFFS_VENDOR_ID_L] = (byte)vendor_id;
            frame[OFFS_COMMAND_ID_H] = (byte)(command_id >> 8);
            frame[OFFS_COMMAND_ID_L] = (byte)command_id;
            // 要求されたデータをコピー
            for (int i = 0; i < payload_length; i++)
            {
                frame[i + OFFS_PAYLOAD] = payload[i];
            }
            if (check)
            {
                byte checker = 0;
                // 送信した内容のベリファイを行う
                for (int i = 0; i < length - 1; i++)
                {
                    checker ^= frame[i];
                }
                frame[length - 1] = checker;
            }
            return frame;
        }

        public static byte[] Frame(int vendor_id, int command_id, byte[] payload, int payload_length)
        {
            return Frame(vendor_id, command_id, payload, payload_length, DEFAULT_FLAGS);
        }

        public static byte[] Frame(int vendor_id, int command_id, byte[] payload, byte flags)
        {
            // A null payload gives a header-only frame of eight bytes.
            int length = (payload == null ? 0 : payload.Length);
            return Frame(vendor_id, command_id, payload, length, flags);
        }

        public static byte[] Frame(int vendor_id, int command_id, byte[] payload)
        {
            return Frame(vendor_id, command_id, payload, DEFAULT_FLAGS);
        }

        public static byte[] Frame(int vendor_id, int command_id)
        {
            return Frame(vendor_id, command_id, null);
        }

        public static string Hexb(byte b)
        {
            return (b & 0xFF).ToString("X2");
        }

        public static string Hexw(int i)
        {
            // Only the low 16 bits are shown, as four uppercase digits: 0x14001 gives 4001.
            return (i & 0xFFFF).ToString("X4");
        }
    }
}
