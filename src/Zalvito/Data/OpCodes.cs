/*
 * Numeric opcodes for upgrade messages, most of them in request and reply pairs. Some opcodes have
 * extra values or lengths listed directly after them.
 */
namespace Zalvito.Data
{
    public static class OpCodes
    {
        public static readonly int UPDATE_START_REQ = 1;

        /// <summary>
        /// Only the const members can serve as case labels in a switch, while the static readonly
        /// ones can only be compared at run time. Changing a member from one kind to the other
        /// affects every switch that uses it.
        /// </summary>
        public const int UPDATE_START_CFM = 2;
        /// <summary>
        /// Values repeat across members: 9 is both this one and UPDATE_PROGRESS_REQ, and 0 or 1
        /// recur for several names. A number only has a meaning together with the opcode it is read
        /// for.
        /// </summary>
        public static readonly int UPDATE_START_CFM_SUCCESS = 0;
        public static readonly int UPDATE_START_ERROR_APP_NOT_READY = 9;


        public const int UPDATE_DATA_BYTES_REQ = 3;
        /// <summary>
        /// Fixed lengths are kept beside their opcodes: 8 here, 4 for UPDATE_SYNC_REQ and 2 for
        /// UPDATE_ERROR_WARN_RES.
        /// </summary>
        public static readonly int UPDATE_DATA_BYTES_REQ_LENGTH = 8;


        public static readonly int UPDATE_DATA = 4;


        public static readonly int UPDATE_SUSPEND_IND = 5;


        public static readonly int UPDATE_RESUME_IND = 6;


        public static readonly int UPDATE_ABORT_REQ = 7;

        public const int UPDATE_ABORT_CFM = 8;


        public static readonly int UPDATE_PROGRESS_REQ = 9;


        public static readonly int UPDATE_PROGRESS_CFM = 10;


        public const int UPDATE_TRANSFER_COMPLETE_IND = 11;
        public const int UPDATE_TRANSFER_COMPLETE_CONTINUE = 0;
        public const int UPDATE_TRANSFER_COMPLETE_ABORT = 1;


        public static readonly int UPDATE_TRANSFER_COMPLETE_RES = 12;


        public static readonly int UPDATE_IN_PROGRESS_IND = 13;


        public static readonly int UPDATE_IN_PROGRESS_RES = 14;
        public const int UPDATE_IN_PROGRESS_CONTINUE = 0;


        public const int UPDATE_COMMIT_REQ = 15;
        public const int UPDATE_COMMIT_CONTINUE = 0;
        public const int UPDATE_COMMIT_ABORT = 1;


        public static readonly int UPDATE_COMMIT_CFM = 16;


        public const int UPDATE_ERROR_WARN_IND = 17;


        public const int UPDATE_COMPLETE_IND = 18;


        public const int UPDATE_SYNC_REQ = 19;
        public static readonly int UPDATE_SYNC_REQ_LENGTH = 4;


        public const int UPDATE_SYNC_CFM = 20;


        public static readonly int UPDATE_START_DATA_REQ = 21;
        /// <summary>
        /// These are typed as byte rather than int so they can be stored straight into a byte array
        /// without a cast.
        /// </summary>
        public static readonly byte UPDATE_DATA_LAST_PACKET = 1;
        public static readonly byte UPDATE_DATA_NOT_LAST_PACKET = 0;


        public static readonly int UPDATE_IS_VALIDATION_DONE_REQ = 22;


        public const int UPDATE_IS_VALIDATION_DONE_CFM = 23;


        public static readonly int UPDATE_SYNC_AFTER_REBOOT_REQ = 24;


        public const int UPDATE_VERSION_REQ = 25;


        public const int UPDATE_VERSION_CFM = 26;


        public const int UPDATE_VARIANT_REQ = 27;


        public const int UPDATE_VARIANT_CFM = 28;


        public const int UPDATE_ERASE_SQIF_REQ = 29;


        public const int UPDATE_ERASE_SQIF_CFM = 30;


        public const int UPDATE_ERROR_WARN_RES = 31;
        public static readonly int UPDATE_ERROR_WARN_RES_LENGTH = 2;

        /// <summary>
        /// Error codes carried in UPDATE_ERROR_WARN_IND.
        /// </summary>
        public const int UPDATE_ERROR_BATTERY_LOW = 0x21;
        public const int UPDATE_ERROR_VERIFY_FAILED = 0x22;
    }
}
