// Stand-in for Android.Bluetooth: the adapter, its bonded devices and their profiles, bonding,
// and RFCOMM sockets whose other end is a StandIn.Headset. StandIn.Devices holds the two headsets
// and plays the radio: a link is a Unix SOCK_SEQPACKET socket pair (one write is one read, and a
// blocked read waits in the OS), with a pump thread on the device end.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Android.Content;
using Android.Runtime;
using Java.Util;
using StandIn;

namespace Android.Bluetooth
{
    public enum ProfileType
    {
        Headset = 1,
        A2dp = 2,
    }

    public enum ProfileState
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
    }

    public enum State
    {
        Off = 10,
        On = 12,
        TurningOff = 13,
    }

    public enum Bond
    {
        None = 10,
        Bonded = 12,
    }

    public interface IBluetoothProfile : IJavaObject
    {
    }

    public interface IBluetoothProfileServiceListener : IJavaObject
    {
        void OnServiceConnected([GeneratedEnum] ProfileType profile, IBluetoothProfile proxy);
        void OnServiceDisconnected([GeneratedEnum] ProfileType profile);
    }

    /// <summary>The A2DP profile proxy; the app only names it.</summary>
    public sealed class BluetoothA2dp : Java.Lang.Object, IBluetoothProfile
    {
    }

    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";
        public const string ActionStateChanged = "android.bluetooth.adapter.action.STATE_CHANGED";
        public const string ActionConnectionStateChanged = "android.bluetooth.adapter.action.CONNECTION_STATE_CHANGED";
        public const string ExtraState = "android.bluetooth.adapter.extra.STATE";
        public const string ExtraConnectionState = "android.bluetooth.adapter.extra.CONNECTION_STATE";

        BluetoothAdapter()
        {
        }

        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        public bool IsEnabled => Devices.BluetoothOn;

        /// <summary>Nothing here starts a discovery.</summary>
        public bool IsDiscovering => false;

        public bool CancelDiscovery()
        {
            return IsEnabled;
        }

        /// <summary>The bonded headsets; empty while Bluetooth is off.</summary>
        public ICollection<BluetoothDevice> BondedDevices =>
            Devices.All.Where(h => IsEnabled && Devices.IsBonded(h.Address)).Select(h => new BluetoothDevice(h.Address)).ToList();

        /// <summary>Connected while Bluetooth is on and a bonded headset is on.</summary>
        public ProfileState GetProfileConnectionState(ProfileType profile)
        {
            // The profile argument is ignored here, so Headset and A2dp always report the same
            // state. A bonded headset that is on counts as connected even with no socket open,
            // whereas Android tracks each profile's own connection.
            bool connected = IsEnabled && Devices.All.Any(h => h.On && Devices.IsBonded(h.Address));
            return connected ? ProfileState.Connected : ProfileState.Disconnected;
        }

        public BluetoothDevice GetRemoteDevice(string address)
        {
            // Only the length and upper case are checked here, so any 17 upper-case characters
            // pass even without hex digits or colons. Android also requires the XX:XX:XX:XX:XX:XX
            // hex form.
            if (address == null || address.Length != 17 || address.ToUpperInvariant() != address)
                throw new ArgumentException(address + " is not a valid Bluetooth address");
            return new BluetoothDevice(address);
        }
    }

    public sealed class BluetoothDevice : Java.Lang.Object
    {
        public const string ActionFound = "android.bluetooth.device.action.FOUND";
        public const string ActionBondStateChanged = "android.bluetooth.device.action.BOND_STATE_CHANGED";
        public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";
        public const string ExtraBondState = "android.bluetooth.device.extra.BOND_STATE";

        internal BluetoothDevice(string address)
        {
            Address = address;
        }

        public string Address { get; }

        /// <summary>The headset's name; null for an unknown device or while Bluetooth is off.</summary>
        public string Name => Devices.BluetoothOn ? Devices.Find(Address)?.Name : null;

        public Bond BondState => Devices.IsBonded(Address) ? Bond.Bonded : Bond.None;

        /// <summary>Starts bonding; the result comes as an ActionBondStateChanged broadcast.</summary>
        public bool CreateBond()
        {
            if (!Devices.BluetoothOn)
                return false;
            Headset headset = Devices.Find(Address);
            bool paired = headset != null && headset.On;
            // The bond changes at once and one broadcast carries only the final state. Android
            // first broadcasts a bonding state and sends the result later.
            if (paired)
                Devices.SetBonded(headset, true);
            var intent = new Intent(ActionBondStateChanged).PutExtra(ExtraDevice, this)
                .PutExtra(ExtraBondState, (int)(paired ? Bond.Bonded : Bond.None));
            Context.Broadcast(intent);
            return true;
        }

        public BluetoothSocket CreateInsecureRfcommSocketToServiceRecord(UUID uuid)
        {
            return new BluetoothSocket(this, uuid);
        }
    }

    public sealed class BluetoothSocket : Java.Lang.Object
    {
        static readonly UUID Spp = UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");

        readonly BluetoothDevice device;
        readonly UUID uuid;
        Link link;
        bool closed;

        internal BluetoothSocket(BluetoothDevice device, UUID uuid)
        {
            this.device = device;
            this.uuid = uuid;
        }

        public System.IO.Stream InputStream { get; private set; }
        public System.IO.Stream OutputStream { get; private set; }

        /// <summary>As on Android: true from Connect until Close, even if the other end dropped.</summary>
        public bool IsConnected => link != null && !closed;

        /// <summary>Opens the serial link; throws unless the headset is on, Bluetooth is on and the UUID is SPP.</summary>
        public void Connect()
        {
            if (closed)
                throw new Java.IO.IOException("socket closed");
            Headset headset = Devices.Find(device.Address);
            if (!Devices.BluetoothOn || headset == null || !headset.On || !uuid.Equals(Spp))
                throw new Java.IO.IOException("read failed, socket might closed or timeout, read ret: -1");
            link = Devices.Open(headset);
            InputStream = new SocketStream(this, link);
            OutputStream = InputStream;
        }

        /// <summary>Closes the link; a read blocked on another thread throws.</summary>
        public void Close()
        {
            closed = true;
            link?.ClosePhone();
        }

        /// <summary>Both of the socket's streams: reads and writes go to the phone's end of the link.</summary>
        sealed class SocketStream : System.IO.Stream
        {
            readonly BluetoothSocket socket;
            readonly Link link;

            public SocketStream(BluetoothSocket socket, Link link)
            {
                this.socket = socket;
                this.link = link;
            }

            public override bool CanRead => true;
            public override bool CanWrite => true;
            public override bool CanSeek => false;
            public override long Length => throw new NotSupportedException();

            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }

            /// <summary>One message from the headset; throws once the link is closed or dropped.</summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                // Each call returns at most one message, and on a SOCK_SEQPACKET socket the part
                // of a message longer than count is discarded. An Android RFCOMM stream keeps
                // those bytes for the next read.
                return link.Read(buffer, offset, count);
            }

            /// <summary>Sends the bytes as one message.</summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                link.Write(buffer, offset, count);
            }

            public override void Flush()
            {
            }

            public override long Seek(long offset, System.IO.SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            /// <summary>Closing either stream closes the socket, as on Android.</summary>
            protected override void Dispose(bool disposing)
            {
                socket.Close();
                base.Dispose(disposing);
            }
        }
    }
}

namespace StandIn
{
    /// <summary>The headsets near the phone and the phone's Bluetooth radio.</summary>
    public static class Devices
    {
        static readonly object gate = new object();
        static readonly List<Link> links = new List<Link>();
        static readonly HashSet<string> bonded = new HashSet<string>();
        static bool bluetoothOn = true;

        public static Headset Zalvito { get; } = new Headset("ZALVITO", "00:0D:18:3A:67:01");
        public static Headset Space2 { get; } = new Headset("Zalvito Space 2", "00:0D:18:3A:67:02");

        static Devices()
        {
            foreach (Headset headset in All)
            {
                bonded.Add(headset.Address);
                Headset h = headset;
                h.Reboot += () => Drop(h);
            }
        }

        internal static Headset[] All => new[] { Zalvito, Space2 };

        public static bool BluetoothOn
        {
            get { lock (gate) return bluetoothOn; }
        }

        /// <summary>Off drops the headset's link and its profiles; the adapter broadcasts its connection state.</summary>
        public static void SetHeadsetOn(Headset headset, bool on)
        {
            if (headset.On == on)
                return;
            headset.On = on;
            if (!on)
                Drop(headset);
            if (BluetoothOn)
            {
                var state = on ? Android.Bluetooth.ProfileState.Connected : Android.Bluetooth.ProfileState.Disconnected;
                // This broadcast carries only the new state and goes straight to Connected or
                // Disconnected. Android's also names the device and the previous state, and passes
                // through connecting.
                Android.Content.Context.Broadcast(new Android.Content.Intent(Android.Bluetooth.BluetoothAdapter.ActionConnectionStateChanged)
                    .PutExtra(Android.Bluetooth.BluetoothAdapter.ExtraConnectionState, (int)state));
            }
        }

        /// <summary>Off drops every link and broadcasts TurningOff then Off; on broadcasts On.</summary>
        public static void SetBluetoothOn(bool on)
        {
            lock (gate)
            {
                if (bluetoothOn == on)
                    return;
                bluetoothOn = on;
            }
            if (on)
            {
                // Android broadcasts a turning-on state before On, but this sends only On.
                BroadcastState(Android.Bluetooth.State.On);
                return;
            }
            BroadcastState(Android.Bluetooth.State.TurningOff);
            foreach (Headset headset in All)
                Drop(headset);
            BroadcastState(Android.Bluetooth.State.Off);
        }

        /// <summary>Pairs or forgets a headset.</summary>
        public static void SetBonded(Headset headset, bool isBonded)
        {
            lock (gate)
            {
                if (isBonded)
                    bonded.Add(headset.Address);
                else
                    bonded.Remove(headset.Address);
            }
        }

        internal static bool IsBonded(string address)
        {
            lock (gate) return bonded.Contains(address);
        }

        internal static Headset Find(string address)
        {
            return All.FirstOrDefault(h => h.Address == address);
        }

        internal static Link Open(Headset headset)
        {
            var link = new Link(headset);
            lock (gate) links.Add(link);
            return link;
        }

        static void Drop(Headset headset)
        {
            List<Link> dropped;
            lock (gate)
            {
                dropped = links.Where(l => l.Headset == headset).ToList();
                links.RemoveAll(l => l.Headset == headset);
            }
            foreach (Link link in dropped)
                link.Drop();
        }

        static void BroadcastState(Android.Bluetooth.State state)
        {
            Android.Content.Context.Broadcast(new Android.Content.Intent(Android.Bluetooth.BluetoothAdapter.ActionStateChanged)
                .PutExtra(Android.Bluetooth.BluetoothAdapter.ExtraState, (int)state));
        }
    }

    /// <summary>
    /// One RFCOMM link: a SOCK_SEQPACKET socket pair. The phone reads and writes its end; a pump
    /// thread hands each message on the device end to the headset and writes back each reply.
    /// </summary>
    internal sealed unsafe class Link
    {
        const int AfUnix = 1;
        const int SockSeqpacket = 5;
        const int SockCloexec = 0x80000;
        const int MsgNosignal = 0x4000;
        const int ShutRdwr = 2;
        const int Eintr = 4;

        [DllImport("libc", SetLastError = true)]
        static extern int socketpair(int domain, int type, int protocol, int* sv);

        [DllImport("libc", SetLastError = true)]
        static extern nint recv(int fd, byte* buf, nint len, int flags);

        [DllImport("libc", SetLastError = true)]
        static extern nint send(int fd, byte* buf, nint len, int flags);

        [DllImport("libc", SetLastError = true)]
        static extern int shutdown(int fd, int how);

        [DllImport("libc", SetLastError = true)]
        static extern int close(int fd);

        readonly int phoneFd;
        readonly int deviceFd;
        readonly Thread pump;
        // The phone's fd is closed only when no call uses it, so a blocked read never sees a reused fd.
        int phoneUsers;
        bool phoneClosed;
        bool deviceClosed;
        volatile bool dropAfterReplies;

        public Link(Headset headset)
        {
            Headset = headset;
            int* fds = stackalloc int[2];
            if (socketpair(AfUnix, SockSeqpacket | SockCloexec, 0, fds) != 0)
                throw new Java.IO.IOException("socketpair failed: errno " + Marshal.GetLastPInvokeError());
            phoneFd = fds[0];
            deviceFd = fds[1];
            pump = new Thread(Pump) { IsBackground = true, Name = "headset " + headset.Name };
            pump.Start();
        }

        public Headset Headset { get; }

        public int Read(byte[] buffer, int offset, int count)
        {
            int fd = Enter();
            try
            {
                nint n;
                fixed (byte* p = buffer)
                {
                    do
                        n = recv(fd, p + offset, count, 0);
                    while (n < 0 && Marshal.GetLastPInvokeError() == Eintr);
                }
                if (n <= 0)
                    throw new Java.IO.IOException("bt socket closed, read return: -1");
                return (int)n;
            }
            finally
            {
                Leave();
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            int fd = Enter();
            try
            {
                if (!Send(fd, buffer, offset, count))
                    throw new Java.IO.IOException("Broken pipe");
            }
            finally
            {
                Leave();
            }
        }

        /// <summary>The phone closes its socket: shutdown wakes a blocked read, which then throws.</summary>
        public void ClosePhone()
        {
            lock (this)
            {
                if (phoneClosed)
                    return;
                phoneClosed = true;
                shutdown(phoneFd, ShutRdwr);
                if (phoneUsers == 0)
                    close(phoneFd);
            }
        }

        /// <summary>The headset drops the link; during Receive it drops once the replies are out.</summary>
        public void Drop()
        {
            if (Thread.CurrentThread == pump)
            {
                dropAfterReplies = true;
                return;
            }
            lock (this)
            {
                if (!deviceClosed)
                    shutdown(deviceFd, ShutRdwr);
            }
        }

        int Enter()
        {
            lock (this)
            {
                if (phoneClosed)
                    throw new Java.IO.IOException("socket closed");
                phoneUsers++;
                return phoneFd;
            }
        }

        void Leave()
        {
            lock (this)
            {
                if (--phoneUsers == 0 && phoneClosed)
                    close(phoneFd);
            }
        }

        static bool Send(int fd, byte[] buffer, int offset, int count)
        {
            nint n;
            fixed (byte* p = buffer)
            {
                do
                    n = send(fd, p + offset, count, MsgNosignal);
                while (n < 0 && Marshal.GetLastPInvokeError() == Eintr);
            }
            return n == count;
        }

        void Pump()
        {
            var buffer = new byte[65536];
            while (!dropAfterReplies)
            {
                nint n;
                fixed (byte* p = buffer)
                {
                    do
                        n = recv(deviceFd, p, buffer.Length, 0);
                    while (n < 0 && Marshal.GetLastPInvokeError() == Eintr);
                }
                if (n <= 0)
                    break;
                IList<byte[]> replies;
                try
                {
                    lock (Headset)
                        replies = Headset.Receive(buffer.AsSpan(0, (int)n).ToArray());
                }
                catch (System.Exception e)
                {
                    Host.OnError(e);
                    break;
                }
                if (!replies.All(reply => Send(deviceFd, reply, 0, reply.Length)))
                    break;
            }
            lock (this)
            {
                deviceClosed = true;
                shutdown(deviceFd, ShutRdwr);
                close(deviceFd);
            }
        }
    }
}
