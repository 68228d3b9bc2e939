// Stand-in for the headset itself: a plain device that answers the phone's frames from its own state.
// Everything it hears and says is a GAIA frame (FF 01 flags length, vendor u16, command u16, payload):
// the app's custom commands ride on command 0x021A, the firmware update on the VM upgrade commands.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace StandIn
{
    public class Headset
    {
        private const int Vendor = 0x000A;
        private const int CustomCommand = 0x021A;
        private const int VmConnect = 0x0640;
        private const int VmDisconnect = 0x0641;
        private const int VmControl = 0x0642;
        private const int RegisterNotification = 0x4001;
        private const int CancelNotification = 0x4002;
        private const int EventNotification = 0x4003;
        private const byte VmuPacketEvent = 0x12;
        private const int Model = 0x0083;
        private const int HeadLength = 12;
        private const int MaxChunk = 250;
        // A chunk takes time to come over the radio and go into flash before the next is asked for:
        // about 3 KB a second, the order of a GAIA upgrade over RFCOMM.
        private const int BytesPerSecond = 3000;
        // Error code sent when the received image does not walk as sections or is not for this model.
        private const int ErrorImageInvalid = 0x001A;

        // Resume points as UPDATE_SYNC_CFM reports them.
        private const int DataTransfer = 0;
        private const int Validation = 1;
        private const int TransferComplete = 2;
        private const int InProgress = 3;
        private const int Commit = 4;

        private readonly object gate = new object();
        private bool on = true;

        // Five nodes {frequency Hz, gain in tenths of dB, q x 4096} for each of the 16 mode numbers,
        // index mode * 5 + node - 1. SaveChanges copies the live EQ to the saved one, which a restart
        // comes back to; ANC and the switches are kept as soon as they are written.
        private int[][] nodes = FactoryNodes();
        private int[][] savedNodes = FactoryNodes();
        private int eqMode;
        private int savedEqMode;
        private int anc;
        private bool lightSensor;
        private bool touch;
        private bool alwaysOn;

        // The running firmware as ReadFirmwareVersion reports it: model u16, version u16, year - 2000,
        // month, day. An update replaces it with the record at the start of the image's first section.
        private byte[] firmware = { 0x00, 0x83, 0x00, 0x00, 20, 6, 15 };

        // Upgrade state: where a new session resumes, whether DATA is awaited, and the image received so far.
        private int resumePoint = DataTransfer;
        private bool receiving;
        private int storing;
        private readonly List<byte> image = new List<byte>();

        public Headset(string name, string address)
        {
            Name = name;
            Address = address;
            ResetSettings();
        }

        public string Name { get; }
        public string Address { get; }

        /// <summary>Switching a headset on restarts it: the EQ comes back as last saved.</summary>
        public bool On
        {
            get => on;
            set
            {
                lock (gate)
                {
                    if (value && !on)
                    {
                        Restart();
                    }
                    on = value;
                }
            }
        }

        /// <summary>The headset drops the link by itself (a reboot); it stays on.</summary>
        public event Action Reboot;

        /// <summary>Takes one whole frame written by the phone; returns the replies, one read each.</summary>
        public IList<byte[]> Receive(byte[] frame)
        {
            var replies = new List<byte[]>();
            bool reboot = false;
            int pause;
            lock (gate)
            {
                if (frame.Length >= 8 && frame[0] == 0xFF && frame[1] == 1 && frame.Length >= 8 + frame[3])
                {
                    int command = (frame[6] << 8) | frame[7];
                    byte[] payload = new byte[frame[3]];
                    Array.Copy(frame, 8, payload, 0, payload.Length);
                    reboot = Handle(command, payload, replies);
                    if (reboot)
                    {
                        Restart();
                    }
                }
                pause = storing * 1000 / BytesPerSecond;
                storing = 0;
            }
            Thread.Sleep(pause);
            // Raised after the replies are built; the plumbing delivers them, then drops the link.
            if (reboot)
            {
                Reboot?.Invoke();
            }
            return replies;
        }

        /// <summary>Answers one command; returns true when the headset reboots after these replies.</summary>
        private bool Handle(int command, byte[] payload, List<byte[]> replies)
        {
            switch (command)
            {
                case CustomCommand:
                    replies.Add(Custom(payload));
                    return false;
                case VmConnect:
                case VmDisconnect:
                case RegisterNotification:
                case CancelNotification:
                    replies.Add(Ack(command, 0));
                    return false;
                case VmControl:
                    replies.Add(Ack(command, 0));
                    return Upgrade(payload, replies);
                default:
                    // Status 1: not supported.
                    replies.Add(Ack(command, 1));
                    return false;
            }
        }

        /// <summary>One custom command `c p1..p7`; the reply is its ack `00 c data...`.</summary>
        private byte[] Custom(byte[] payload)
        {
            byte[] p = new byte[8];
            Array.Copy(payload, p, Math.Min(8, payload.Length));
            byte c = p[0];
            int mode = p[1] >> 4;
            int node = p[1] & 0x0F;
            bool isNode = node >= 1 && node <= 5;
            byte[] data = new byte[0];
            switch (c)
            {
                case 0x01: // WriteNode: frequency, gain (signed), q, each u16 big-endian
                    if (isNode)
                    {
                        nodes[mode * 5 + node - 1] = new int[] { (p[2] << 8) | p[3], (short)((p[4] << 8) | p[5]), (p[6] << 8) | p[7] };
                    }
                    break;
                case 0x02: // ReadNode
                    if (isNode)
                    {
                        int[] n = nodes[mode * 5 + node - 1];
                        data = new byte[] { (byte)((mode << 4) | node), (byte)(n[0] >> 8), (byte)n[0], (byte)(n[1] >> 8), (byte)n[1], (byte)(n[2] >> 8), (byte)n[2] };
                    }
                    break;
                case 0x03: // SelectMode
                    eqMode = p[1];
                    break;
                case 0x04: // ReadStatus: eq mode, anc, four reserved bytes
                    data = new byte[] { (byte)eqMode, (byte)anc, 0, 0, 0, 0 };
                    break;
                case 0x05: // WriteStatus `05 00 00 anc ...`
                    anc = p[3];
                    break;
                case 0x06: // CheckConnection
                    break;
                case 0x07: // SaveChanges
                    savedNodes = Copy(nodes);
                    savedEqMode = eqMode;
                    break;
                case 0x08: // ReadSettings: lightSensor, touch, reserved, alwaysOn
                    data = new byte[] { Flag(lightSensor), Flag(touch), 0, Flag(alwaysOn) };
                    break;
                case 0x09: // WriteSettings `09 lightSensor touch 00 alwaysOn ...`
                    lightSensor = p[1] == 1;
                    touch = p[2] == 1;
                    alwaysOn = p[4] == 1;
                    break;
                case 0x0A: // FactoryReset: the firmware stays
                    nodes = FactoryNodes();
                    savedNodes = FactoryNodes();
                    eqMode = 0;
                    savedEqMode = 0;
                    ResetSettings();
                    break;
                case 0x0B: // ReadFirmwareVersion
                    data = (byte[])firmware.Clone();
                    break;
                default:
                    return Frame(CustomCommand | 0x8000, 1, c);
            }
            byte[] reply = new byte[2 + data.Length];
            reply[1] = c;
            data.CopyTo(reply, 2);
            return Frame(CustomCommand | 0x8000, reply);
        }

        /// <summary>One VM upgrade packet (opcode, length u16, data); its control ack is already added.</summary>
        private bool Upgrade(byte[] payload, List<byte[]> replies)
        {
            if (payload.Length < 3)
            {
                return false;
            }
            int op = payload[0];
            byte[] data = new byte[Math.Min((payload[1] << 8) | payload[2], payload.Length - 3)];
            Array.Copy(payload, 3, data, 0, data.Length);
            bool goOn = data.Length > 0 && data[0] == 0;
            switch (op)
            {
                case 0x13: // SYNC_REQ -> SYNC_CFM: resume point and the sync id back
                    var sync = new byte[1 + data.Length];
                    sync[0] = (byte)resumePoint;
                    data.CopyTo(sync, 1);
                    replies.Add(Notify(0x14, sync));
                    break;
                case 0x01: // START_REQ -> START_CFM success
                    replies.Add(Notify(0x02, 0));
                    break;
                case 0x15: // START_DATA_REQ: the transfer starts over from the first section head
                    if (resumePoint == DataTransfer)
                    {
                        receiving = true;
                        image.Clear();
                        replies.Add(RequestBytes());
                    }
                    break;
                case 0x04: // DATA: flag byte (1 = last), then the bytes asked for; ignored after an abort
                    if (receiving && data.Length > 0)
                    {
                        image.AddRange(new ArraySegment<byte>(data, 1, data.Length - 1));
                        storing = data.Length - 1;
                        if (data[0] == 1)
                        {
                            receiving = false;
                            resumePoint = Validation;
                        }
                        else
                        {
                            replies.Add(RequestBytes());
                        }
                    }
                    break;
                case 0x16: // IS_VALIDATION_DONE_REQ
                    if (IsImageValid())
                    {
                        resumePoint = TransferComplete;
                        replies.Add(Notify(0x0B));
                    }
                    else
                    {
                        replies.Add(Notify(0x11, ErrorImageInvalid >> 8, ErrorImageInvalid & 0xFF));
                    }
                    break;
                case 0x0C: // TRANSFER_COMPLETE_RES: continue reboots into the new image, abort drops it
                    if (goOn && resumePoint == TransferComplete)
                    {
                        resumePoint = InProgress;
                        return true;
                    }
                    ResetUpgrade();
                    break;
                case 0x0E: // IN_PROGRESS_RES -> COMMIT_REQ
                    if (resumePoint == InProgress)
                    {
                        resumePoint = Commit;
                        replies.Add(Notify(0x0F));
                    }
                    break;
                case 0x10: // COMMIT_CFM: continue keeps the new firmware, abort keeps the old one
                    if (goOn && resumePoint == Commit)
                    {
                        firmware = image.GetRange(HeadLength, firmware.Length).ToArray();
                        replies.Add(Notify(0x12));
                    }
                    ResetUpgrade();
                    break;
                case 0x07: // ABORT_REQ -> ABORT_CFM
                    ResetUpgrade();
                    replies.Add(Notify(0x08));
                    break;
                case 0x1F: // ERROR_WARN_RES: the phone gave up after an error
                    ResetUpgrade();
                    break;
            }
            return false;
        }

        /// <summary>
        /// Walks the received image as sections (8-byte id, u32 big-endian length, body) and returns
        /// how many bytes finish the head or body it is in, at most MaxChunk; 0 at a section boundary.
        /// </summary>
        private int BytesWanted()
        {
            long pos = 0;
            while (pos < image.Count)
            {
                if (pos + HeadLength > image.Count)
                {
                    return (int)(pos + HeadLength - image.Count);
                }
                long end = pos + HeadLength + ReadLength((int)pos + 8);
                if (end > image.Count)
                {
                    return (int)Math.Min(MaxChunk, end - image.Count);
                }
                pos = end;
            }
            return 0;
        }

        /// <summary>DATA_BYTES_REQ for the rest of the current piece, or the next section head.</summary>
        private byte[] RequestBytes()
        {
            int wanted = BytesWanted();
            int length = wanted == 0 ? HeadLength : wanted;
            return Notify(0x03, 0, 0, (byte)(length >> 8), (byte)length, 0, 0, 0, 0);
        }

        /// <summary>Whole sections only, and the first one is the header naming this model.</summary>
        private bool IsImageValid()
        {
            return image.Count >= HeadLength + firmware.Length && BytesWanted() == 0
                && Encoding.ASCII.GetString(image.GetRange(0, 8).ToArray()) == "APPUHDR5"
                && ReadLength(8) >= firmware.Length
                && ((image[HeadLength] << 8) | image[HeadLength + 1]) == Model;
        }

        private long ReadLength(int offset)
        {
            return ((long)image[offset] << 24) | ((long)image[offset + 1] << 16) | ((long)image[offset + 2] << 8) | image[offset + 3];
        }

        private void ResetUpgrade()
        {
            resumePoint = DataTransfer;
            receiving = false;
            image.Clear();
        }

        private void Restart()
        {
            nodes = Copy(savedNodes);
            eqMode = savedEqMode;
        }

        private void ResetSettings()
        {
            anc = 1;
            lightSensor = true;
            touch = true;
            alwaysOn = true;
        }

        /// <summary>Factory EQ: in every mode the app's flat custom curve, 31/125/500/2000/8000 Hz, 0 dB, Q 1.5.</summary>
        private static int[][] FactoryNodes()
        {
            int[] freqs = { 31, 125, 500, 2000, 8000 };
            var all = new int[16 * 5][];
            for (int i = 0; i < all.Length; i++)
            {
                all[i] = new int[] { freqs[i % 5], 0, (int)(1.5 * 4096) };
            }
            return all;
        }

        private static int[][] Copy(int[][] from)
        {
            var copy = new int[from.Length][];
            for (int i = 0; i < from.Length; i++)
            {
                copy[i] = (int[])from[i].Clone();
            }
            return copy;
        }

        private static byte Flag(bool value)
        {
            return (byte)(value ? 1 : 0);
        }

        private static byte[] Frame(int command, params byte[] payload)
        {
            byte[] frame = new byte[8 + payload.Length];
            frame[0] = 0xFF;
            frame[1] = 1;
            frame[3] = (byte)payload.Length;
            frame[4] = Vendor >> 8;
            frame[5] = Vendor & 0xFF;
            frame[6] = (byte)(command >> 8);
            frame[7] = (byte)command;
            payload.CopyTo(frame, 8);
            return frame;
        }

        private static byte[] Ack(int command, byte status)
        {
            return Frame(command | 0x8000, status);
        }

        /// <summary>A VMU packet sent as the VMU_PACKET event notification.</summary>
        private static byte[] Notify(int op, params byte[] data)
        {
            byte[] payload = new byte[4 + data.Length];
            payload[0] = VmuPacketEvent;
            payload[1] = (byte)op;
            payload[2] = (byte)(data.Length >> 8);
            payload[3] = (byte)data.Length;
            data.CopyTo(payload, 4);
            return Frame(EventNotification, payload);
        }
    }
}
