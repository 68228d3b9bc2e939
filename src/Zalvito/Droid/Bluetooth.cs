/*
 * Android side of the Bluetooth interface, registered as a Xamarin.Forms dependency, which talks
 * to one bonded device over an RFCOMM socket. Init must supply an Activity before construction;
 * the constructor registers this object for device-found and bond-changed broadcasts and
 * subscribes to the enable-success message. A search only checks bonded devices against the name
 * filter, and ConnectDevice pairs when needed and then runs connect on a worker thread to open the
 * socket. StartReceiveData starts a reader thread that forwards each read as it comes or, while
 * App.IsUpdate is set, cuts the stream into Gaia packets with scanStream. The socket, its streams
 * and isConnected are shared by the caller, connect and reader threads.
 */
using System;
using System.Threading;
using Android;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Java.Util;
using Zalvito.Bluetooth;
using Zalvito.Data;
using Net.Galvonix.CSL;
using Xamarin.Forms;
using static Net.Galvonix.CSL.CSLUtility;
using static Net.Galvonix.Utility.LogUtility;

[assembly: Dependency(typeof(Zalvito.Droid.Bluetooth))]

namespace Zalvito.Droid
{
    public class Bluetooth : BroadcastReceiver, IBluetooth
    {
        /// <summary>
        /// BluetoothAdapter.DefaultAdapter, which Android gives as null on hardware without
        /// Bluetooth; IsSearching and IsHeadsetConnected check for that.
        /// </summary>
        protected BluetoothAdapter mBluetoothAdapter;
        protected BroadcastReceiver bluetoothScanResultReceiver;
        /// <summary>
        /// Request code sent with the enable-Bluetooth intent, so the activity result can be
        /// matched to this request.
        /// </summary>
        public const int EnableBluetoothRequest = 235;
        /// <summary>
        /// Message name for MessagingCenter; a message sent with an Activity sender makes
        /// OnBluetoothEnabled start the search.
        /// </summary>
        public const string EnableBluetoothSuccess = "BluetoothEnabled";
        /// <summary>
        /// Opened by connect, which closes any earlier socket first; DisconnectDevice closes it.
        /// </summary>
        public BluetoothSocket socket;
        /// <summary>
        /// Both streams come from the socket after it connects, and both are nulled whenever the
        /// socket is replaced or the device is disconnected.
        /// </summary>
        public System.IO.Stream inputStream;
        public System.IO.Stream outputStream;
        /// <summary>
        /// Kept so that StartReceiveData does not start a second reader while this thread is in the
        /// Running state.
        /// </summary>
        private Thread receiveThread;
        /// <summary>
        /// Becomes true only in connect, once both streams exist; it goes false when a connect
        /// fails, on any failed read or write, on end of stream and in DisconnectDevice.
        /// </summary>
        private bool isConnected;
        /// <summary>
        /// Static and set by Init; the constructor throws while it is null.
        /// </summary>
        private static Android.App.Activity _activity;
        private int curSearchTime;
        private int searchTimeOut = 20;
        private AudioManager audioManager;
        /// <summary>
        /// Holds one Gaia packet while it is assembled, so a packet split over several reads still
        /// ends up whole.
        /// </summary>
        private byte[] packet = new byte[Gaia.MAX_PACKET];
        /// <summary>
        /// Bytes stored in packet so far; 0 means scanStream is waiting for a Gaia.SOF byte. It
        /// survives between reads.
        /// </summary>
        private int packet_length = 0;
        /// <summary>
        /// Total length at which the current packet is complete; it holds Gaia.MAX_PAYLOAD until
        /// the length byte is seen and goes back to it after each packet.
        /// </summary>
        private int expected = Gaia.MAX_PAYLOAD;
        /// <summary>
        /// Flags byte of the packet in progress; its Gaia.FLAG_CHECK bit adds one byte to expected.
        /// </summary>
        private int flags = 0;
        /// <summary>
        /// Bytes of the current read handed on as packets so far, for the log; reset on every call
        /// to scanStream.
        /// </summary>
        private int lastPacketIndex;

        /// <summary>
        /// SearchingStarted and SearchTimeOut are raised synchronously in StartSearch, on the
        /// thread that called SearchForDevices or sent the enable message.
        /// </summary>
        public event EventHandler SearchingStarted;
        public event EventHandler SearchTimeOut;
        public event EventHandler<BluetoothScanEventArgs> DeviceFound;
        /// <summary>
        /// DeviceConnectFailed and DeviceReady are raised on the thread started by OnDeviceBonded;
        /// DeviceDataReceived comes from the reader thread, and DeviceDisconnected from that thread
        /// or from the caller of SendDataToDevice or DisconnectDevice.
        /// </summary>
        public event EventHandler<BluetoothDeviceEventArgs> DeviceConnectFailed;
        public event EventHandler<BluetoothDeviceEventArgs> DeviceReady;
        public event EventHandler<BluetoothDeviceEventArgs> DeviceDisconnected;
        public event EventHandler<BluetoothDeviceDataEventArgs> DeviceDataReceived;
        public string CurrentDeviceKey
        {
            // MAC address of CurDevice, null until ConnectDevice has set it.
            get { return CurDevice?.Address; }
        }

        public BluetoothLESimpleDevice DeviceClass { get; set; }

        public bool IsBluetoothOn
        {
            get { return mBluetoothAdapter.IsEnabled; }
        }

        public bool IsSearching
        {
            get { return mBluetoothAdapter != null && mBluetoothAdapter.IsDiscovering; }
        }

        /// <summary>
        /// Matched against whole device names with Equals, not as a substring. When it is null,
        /// OnReceive passes every found device, while StartSearch matches none.
        /// </summary>
        public string BluetoothDeviceNameFilter { get; set; }
        /// <summary>
        /// Set by ConnectDevice; connect, the receive events and the bond-state check in OnReceive
        /// all read it.
        /// </summary>
        public BluetoothDevice CurDevice { get; set; }

        /// <summary>
        /// Must run before the first instance is made, for example through DependencyService, or
        /// the constructor throws.
        /// </summary>
        public static void Init(Android.App.Activity activity)
        {
            _activity = activity;
        }
        public Bluetooth()
        {
            mBluetoothAdapter = BluetoothAdapter.DefaultAdapter;
            if (_activity == null)
            {
                throw new System.Exception("Bluetooth not initialized!");
            }
            var filter = new IntentFilter();

            // Discovery results and bond-state changes both arrive in OnReceive.
            filter.AddAction(BluetoothDevice.ActionFound);
            filter.AddAction(BluetoothDevice.ActionBondStateChanged);
            _activity.RegisterReceiver(this, filter);
            Xamarin.Forms.MessagingCenter.Subscribe<Android.App.Activity>(this, EnableBluetoothSuccess, OnBluetoothEnabled);
        }

        /// <summary>
        /// Profile listener which, once its proxy connects, asks that proxy to connect the device
        /// handed to the constructor.
        /// </summary>
        private class MyBluetoothProfileServiceListener : Java.Lang.Object, IBluetoothProfileServiceListener
        {
            private BluetoothDevice curDevice;

            public MyBluetoothProfileServiceListener(BluetoothDevice device)
            {
                curDevice = device;
            }
            public void OnServiceConnected([GeneratedEnum] ProfileType profile, IBluetoothProfile proxy)
            {
                System.Console.WriteLine("==================================OnServiceConnected");

                // BluetoothA2dp.connect is not in the public Android API, so it is looked up by
                // name through Java reflection and invoked on the proxy cast to a Java object.
                Java.Lang.Reflect.Method m = Java.Lang.Class.FromType(typeof(BluetoothA2dp)).GetDeclaredMethod("connect",
                    Java.Lang.Class.FromType(typeof(BluetoothDevice)));
                m.Invoke((Java.Lang.Object)proxy, curDevice);
            }

            public void OnServiceDisconnected([GeneratedEnum] ProfileType profile)
            {
                System.Console.WriteLine("===================OnServiceDisconnected");
            }
        }

        /// <summary>
        /// Runs on a worker thread from OnDeviceBonded. Old streams and the old socket are closed
        /// first so a reconnect never keeps the previous socket or its streams.
        /// </summary>
        public void connect()
        {
            if (inputStream != null)
            {
                inputStream.Close();
                inputStream = null;
            }
            if (outputStream != null)
            {
                outputStream.Close();
                outputStream = null;
            }
            if (socket != null)
            {
                // Closing the earlier socket lets a reconnect open a fresh one; the field is
                // overwritten on the next line.
                socket.Close();
            }
            // Needs CurDevice from ConnectDevice. An insecure RFCOMM socket does not ask for an
            // authenticated link key.
            socket = CurDevice.CreateInsecureRfcommSocketToServiceRecord(
                UUID.FromString("00001101-0000-1000-8000-00805F9B34FB"));

            try
            {
                // Connect blocks until the link is up or fails, which is why connect runs off the
                // calling thread.
                socket.Connect();
            }
            catch
            {
                // Any exception counts as failure: the socket is closed, listeners get the address
                // and the state stays disconnected.
                System.Console.WriteLine("bluetooth socket connect fail");
                socket.Close();
                DeviceConnectFailed?.Invoke(this,
                    new BluetoothDeviceEventArgs(CurDevice.Address));
                isConnected = false;
                return;
            }

            inputStream = socket.InputStream;
            outputStream = socket.OutputStream;

            if (inputStream != null && outputStream != null)
            {
                System.Console.WriteLine("bluetooth socket ready");
                isConnected = true;
                DeviceReady?.Invoke(this, new BluetoothDeviceEventArgs(CurDevice.Address));

                if (mBluetoothAdapter.GetProfileConnectionState(ProfileType.A2dp) != ProfileState.Connected)
                {
                    System.Console.WriteLine("mBluetoothAdapter.GetProfileProxy");
                }
            }
            else
            {
                System.Console.WriteLine("bluetooth socket i/o stream not created");
                isConnected = false;
            }
        }
        
        /// <summary>
        /// Reader loop for the thread started by StartReceiveData, using up to 1024 bytes per read.
        /// It ends on a read exception or a read of 0 bytes, and both raise DeviceDisconnected. It
        /// also ends when the socket or stream is no longer usable, and that path raises nothing.
        /// </summary>
        void receive()
        {
            byte[] buffer = new byte[1024];
            int bytes = 0;

            while (true)
            {
                if (socket != null && socket.IsConnected && inputStream != null && inputStream.CanRead)
                {
                    try
                    {
                        bytes = inputStream.Read(buffer, 0, 1024);
                    }
                    catch
                    {
                        isConnected = false;
                        System.Console.WriteLine("socket被断开");

                        DeviceDisconnected?.Invoke(this,
                        new BluetoothDeviceEventArgs(CurDevice.Address));
                        return;
                    }

                    if (bytes > 0)
                    {
                        // The check is made on every read, so switching App.IsUpdate takes effect
                        // at the next read; the packet state in the fields is kept either way.
                        if (App.IsUpdate)
                        {
                            scanStream(buffer, bytes);
                        }
                        else
                        {
                            WriteLineWithTime("bluetooth recv data: length=" + bytes.ToString() + ", content=" + ToHexString(buffer, 0, bytes, " "));
                            // Copied because buffer is reused by the next read, while listeners
                            // may keep the array.
                            byte[] data = new byte[bytes];
                            System.Array.Copy(buffer, data, bytes);
                            DeviceDataReceived?.Invoke(this, new BluetoothDeviceDataEventArgs(CurDevice.Address, data));
                        }
                    }
                    else
                    {
                        // The other end closed the link.
                        Console.Write("bluetooth receiving error, bytes=" + bytes);
                        isConnected = false;
                        DeviceDisconnected?.Invoke(this,
                            new BluetoothDeviceEventArgs(CurDevice.Address));
                        return;
                    }
                }
                else
                {
                    System.Console.WriteLine("连接被断开");
                    break;
                }
            }

        }

        /// <summary>
        /// Byte-by-byte state machine that finds Gaia packets in a read and raises
        /// DeviceDataReceived once per complete packet. Bytes before a Gaia.SOF byte are dropped.
        /// Once a packet has started, every byte is stored, including later SOF values. A packet
        /// that reaches Gaia.MAX_PACKET without matching expected stops collecting, and the next
        /// SOF starts again.
        /// </summary>
        private void scanStream(byte[] buffer, int length)
        {
            //开始解析协议
            //开始拆分粘包

            WriteLineWithTime("bluetooth recv data: length=" + length.ToString() + ", content=" + ToHexString(buffer, 0, length, " "));
            lastPacketIndex = 0;
            for (var i = 0; i < length; i++)
            {
                if (packet_length > 0 && packet_length < Gaia.MAX_PACKET)//开始记录并判断 预期长度
                {
                    packet[packet_length] = buffer[i];
                    if (packet_length == Gaia.OFFS_FLAGS)
                    {
                        flags = buffer[i];
                    }
                    else if (packet_length == Gaia.OFFS_PAYLOAD_LENGTH)
                    {
                        // Payload length plus header size plus one check byte when FLAG_CHECK is
                        // set; for example, a length byte of 3 with the flag set gives 3 +
                        // Gaia.OFFS_PAYLOAD + 1.
                        expected = buffer[i] + Gaia.OFFS_PAYLOAD + ((flags & Gaia.FLAG_CHECK) == 0 ? 0 : 1);
                    }
                    packet_length++;
                    if (packet_length == expected)//报文 已经妥妥的 解析吧
                    {
                        // The copy is taken from the packet buffer, which holds the whole packet
                        // even when it began in an earlier read.
                        WriteLineWithTime("bluetooth recv data: length=" + packet_length.ToString() + ", content=" + ToHexString(packet, 0, packet_length, " "));
                        byte[] data = new byte[packet_length];
                        System.Array.Copy(packet, 0, data, 0, packet_length);
                        // A packet that began in an earlier read adds its full length here, not
                        // only the bytes taken from this read.
                        lastPacketIndex += packet_length;
                        System.Console.WriteLine("lastPacketIndex " + lastPacketIndex.ToString());
                        DeviceDataReceived?.Invoke(this, new BluetoothDeviceDataEventArgs(CurDevice.Address, data));

                        // Reset so that the next packet must again open with Gaia.SOF.
                        packet_length = 0;
                        expected = Gaia.MAX_PAYLOAD;
                    }
                }
                else if (buffer[i] == Gaia.SOF)
                {
                    packet[0] = buffer[i];
                    packet_length = 1;
                }
            }
        }

        /// <summary>
        /// Same loop and exit rules as receive, but it reads in 20-byte chunks and forwards each
        /// read without splitting packets.
        /// </summary>
        private void ReadBytesNormal()
        {
            byte[] buffer = new byte[20];
            int bytes = 0;

            while (true)
            {
                if (socket != null && socket.IsConnected && inputStream != null && inputStream.CanRead)
                {
                    try
                    {
                        bytes = inputStream.Read(buffer, 0, 20);
                    }
                    catch
                    {
                        isConnected = false;
                        System.Console.WriteLine("socket被断开");
                        DeviceDisconnected?.Invoke(this,
                            new BluetoothDeviceEventArgs(CurDevice.Address));
                        return;
                    }

                    if (bytes > 0)
                    {
                        WriteLineWithTime("bluetooth recv data: length=" + bytes.ToString() + ", content=" + ToHexString(buffer, 0, bytes, " "));
                        byte[] data = new byte[bytes];
                        System.Array.Copy(buffer, data, bytes);
                        DeviceDataReceived?.Invoke(this, new BluetoothDeviceDataEventArgs(CurDevice.Address, data));
                    }
                    else
                    {
                        // The other end closed the link.
                        Console.Write("bluetooth receiving error, bytes=" + bytes);
                        isConnected = false;
                        DeviceDisconnected?.Invoke(this,
                            new BluetoothDeviceEventArgs(CurDevice.Address));
                        return;
                    }
                }
                else
                {
                    System.Console.WriteLine("连接被断开");
                    break;
                }
            }

        }

        /// <summary>
        /// When Bluetooth is off this only asks the user to turn it on; the search then starts in
        /// OnBluetoothEnabled, once the EnableBluetoothSuccess message arrives.
        /// </summary>
        public void SearchForDevices()
        {
            // Enable Bluetooth if it's not enabled..
            if (!mBluetoothAdapter.IsEnabled)
            {
                System.Console.WriteLine("bluetooth not enabled");
                _activity
                .StartActivityForResult(new Intent(BluetoothAdapter.ActionRequestEnable), EnableBluetoothRequest);
                return;
            }
            StartSearch();
        }

        private void OnBluetoothEnabled(Android.App.Activity sender)
        {
            System.Console.WriteLine("bluetooth enabled");
            StartSearch();
        }

        /// <summary>
        /// Runs no discovery. It walks the bonded devices and raises DeviceFound for the first one
        /// whose name equals the filter, but only while A2DP is connected on the adapter. That
        /// check covers the whole adapter, not the one device, and any other outcome raises
        /// SearchTimeOut at once. With filter "X", bonded devices "A" and "X" and A2DP connected,
        /// "X" is reported; with a null filter, SearchTimeOut is raised.
        /// </summary>
        private void StartSearch()
        {
            SearchingStarted?.Invoke(this, EventArgs.Empty);
            //修正為，先找已配對裝置 v
            var pairedDevices = mBluetoothAdapter.BondedDevices;
            System.Console.WriteLine("list = " + pairedDevices.Count);
            if (pairedDevices.Count > 0)
            {
                foreach (var device in pairedDevices)
                {
                    if (BluetoothDeviceNameFilter != null && BluetoothDeviceNameFilter.Equals(device.Name) && device.BondState == Bond.Bonded
                        && mBluetoothAdapter.GetProfileConnectionState(ProfileType.A2dp) == ProfileState.Connected)
                    {
                        System.Console.WriteLine("bonded device name " + device.Name + ", addr=" + device.Address);
                        DeviceFound?.Invoke(this, new BluetoothScanEventArgs(device.Address, device.Name));
                        return;
                    }
                }
            }
            System.Console.WriteLine("time out,not found bonded device.");
            SearchTimeOut?.Invoke(this, EventArgs.Empty);
        }


        public void ConnectDevice(string deviceKey)
        {
            // GetRemoteDevice throws for a malformed address, and any valid address returns a
            // device object even if that device is not nearby.
            CurDevice = mBluetoothAdapter.GetRemoteDevice(deviceKey);
            switch (CurDevice.BondState)
            {
                // CreateBond starts pairing and returns at once; the result comes back as a
                // bond-state broadcast to OnReceive, which calls OnDeviceBonded on success.
                case Bond.None:
                    System.Console.WriteLine("bluetooth not bonded with device: " + deviceKey);
                    CurDevice.CreateBond();
                    break;
                // A device in Bond.Bonding matches no case, so nothing happens here and OnReceive
                // acts when bonding completes.
                case Bond.Bonded:
                    System.Console.WriteLine("bluetooth device already bonded: " + deviceKey);
                    OnDeviceBonded();
                    break;
            }
        }

        public bool IsDeviceConnected()
        {
            return isConnected;
        }

        public bool IsHeadsetConnected
        {
            // Reports the headset profile state of the whole adapter, not of CurDevice.
            get => (mBluetoothAdapter != null && mBluetoothAdapter.GetProfileConnectionState(ProfileType.Headset) == ProfileState.Connected);
        }

        public void DisconnectDevice()
        {
            // Closing the socket also ends a blocking read on the reader thread, which then runs
            // its own disconnect path.
            if (socket != null)
            {
                socket.Close();
            }
            if (outputStream != null)
            {
                outputStream.Close();
            }
            if (inputStream != null)
            {
                inputStream.Close();
            }
            outputStream = null;
            inputStream = null;
            isConnected = false;

            // The event is raised only if ConnectDevice has chosen a device at some point.
            if (CurDevice != null)
            {
                DeviceDisconnected?.Invoke(this,
                    new BluetoothDeviceEventArgs(CurDevice.Address));
            }
        }

        // Called back from the receiver..
        private void OnDeviceBonded()
        {
            // Returns when already connected; otherwise connect runs on a new thread because
            // socket.Connect blocks.
            if (IsDeviceConnected())
            {
                return;
            }
            new Thread(connect).Start();
        }

        public bool SendDataToDevice(byte[] data)
        {
            // Writes go out synchronously on the caller's thread and only after connect has set
            // isConnected.
            if (!isConnected)
            {
                System.Console.WriteLine("bluetooth data not sent, not connected");
                return false;
            }
            if (this.outputStream == null)
            {
                System.Console.WriteLine("bluetooth data not sent, output stream is null");
                return false;
            }
            WriteLineWithTime("bluetooth send data: length=" + data.Length.ToString() + ", content=" + ToHexString(data, 0, data.Length, " "));

            try
            {
                outputStream.Write(data, 0, data.Length);
            }
            catch
            {
                System.Console.WriteLine("连接已断开.发送数据失败");
                isConnected = false;
                DeviceDisconnected?.Invoke(this,
                new BluetoothDeviceEventArgs(CurDevice.Address));
                return false;
            }

            return true;
        }

        public void StartReceiveData()
        {
            // Must follow DeviceReady; before then isConnected is false and only a log line is
            // written.
            if (isConnected)
            {
                // A new reader starts only when there has been none or the previous thread is not
                // in the Running state.
                if (receiveThread == null || receiveThread.ThreadState != ThreadState.Running)
                {
                    receiveThread = new Thread(receive);
                    receiveThread.Start();
                }
                else
                {
                    System.Console.WriteLine("bluetooth start receiving failed, thread already running");
                }
            }
            else
            {
                System.Console.WriteLine("bluetooth start receiving failed, not connected");
            }
        }

        public void StopSearching()
        {
            // The result of CancelDiscovery only decides which line is logged.
            if (mBluetoothAdapter.IsDiscovering)
            {
                if (mBluetoothAdapter.CancelDiscovery())
                {
                    System.Console.WriteLine("bluetooth stopped searching");
                }
                else
                {
                    System.Console.WriteLine("bluetooth stop searching failed");
                }
            }
            else
            {
                System.Console.WriteLine("bluetooth stop searching failed, not searching");
            }
        }

        /**
         * 监听蓝牙是否与手机匹配 配对监听 start
         */
        public override void OnReceive(Context context, Intent intent)
        {
            // Handles both registered broadcasts. Found devices pass when the filter is null or
            // equals their name; bond changes act only for CurDevice's address and only on Bonded,
            // while other changes are logged.
            string action = intent.Action;
            if (BluetoothDevice.ActionFound.Equals(action))
            {
                BluetoothDevice device = (BluetoothDevice)intent
                        .GetParcelableExtra(BluetoothDevice.ExtraDevice);
                System.Console.WriteLine("bluetooth found device: addr=" + device.Address + ", name=" + device.Name);
                if (BluetoothDeviceNameFilter != null && !BluetoothDeviceNameFilter.Equals(device.Name))
                {
                    return;
                }
                DeviceFound?.Invoke(this, new BluetoothScanEventArgs(device.Address, device.Name));

            }
            else if (BluetoothDevice.ActionBondStateChanged.Equals(action))
            {
                BluetoothDevice device = (BluetoothDevice)intent
                        .GetParcelableExtra(BluetoothDevice.ExtraDevice);
                if (CurDevice != null)
                {
                    // The == operator on C# strings compares values, so two equal MAC strings
                    // match.
                    if (device.Address == CurDevice.Address)
                    {
                        System.Console.WriteLine("bluetooth device bond state changed: " + device.BondState.ToString());
                        if (device.BondState == Bond.Bonded)
                        {
                            OnDeviceBonded();
                        }
                    }
                }
                else
                {
                    System.Console.WriteLine("bluetooth device bond state change while CurDevice is null");
                }
            }
        }
    }
}
