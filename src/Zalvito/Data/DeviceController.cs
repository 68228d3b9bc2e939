/*
 * Builds the command frames sent to a headphone over Bluetooth, parses its replies and keeps a
 * MyDevice model in step with them. CommandSerializer wraps each request's 8-byte payload in an
 * 8-byte header. In the other direction, it checks a received frame's header and locates its
 * command byte and payload. DeviceController reads its device to build requests, sends every frame
 * through App.bluetooth and pauses after each send. Replies arrive separately through
 * ParseReceivedData, which dispatches on the command byte, writes parsed values back into device
 * and raises events; node values are also mirrored in Preferences.
 */
using System;
using System.Globalization;
using Net.Galvonix.CSL;
using Xamarin.Essentials;

namespace Zalvito.Data
{
    /// <summary>
    /// Filled by ParseStatusData from two consecutive reply bytes, eqMode first and ancMode second.
    /// </summary>
    internal struct StatusData
    {
        // status
        public int eqMode;
        public int ancMode;

        public override string ToString()
        {
            return string.Format("eqMode = {0}, ancMode = {1})", eqMode, ancMode);
        }
    }

    /// <summary>
    /// Model and version come from two-byte fields, but year, month and day each come from a single
    /// byte, so each of them lies between 0 and 255.
    /// </summary>
    public struct FirmwareVersionData
    {
        public int headPhoneModel;
        public int version;
        public int year, month, day;

        public override string ToString()
        {
            return string.Format("headPhoneModel = {0}, version = {1}, year = {2}, month = {3}, day = {4})",
                headPhoneModel, version, year, month, day);
        }
    }

    /// <summary>
    /// Stateless helpers. Every request is an 8-byte payload whose first byte selects the
    /// operation, and every reply is checked by GetReceivedCommand before any payload field is
    /// read.
    /// </summary>
    internal class CommandSerializer
    {
        ////////////////
        // serialize //
        /////////////

        // ble head
        private static byte[] PackPayload(byte[] payload)
        {
            // The payload length goes in the header's fourth byte, the same position
            // GetReceivedCommand reads a reply's length from; the cast keeps only the low 8 bits,
            // which is enough for the 8-byte payloads built here.
            byte[] blePrefix = new byte[] { 0xFF, 0x01, 0x00, (byte)payload.Length, 0x00, 0x0A, 0x02, 0x1A };
            byte[] dataPacket = new byte[blePrefix.Length + payload.Length];
            Array.Copy(blePrefix, dataPacket, blePrefix.Length);
            Array.Copy(payload, 0, dataPacket, blePrefix.Length, payload.Length);
            return dataPacket;
        }

        /// <summary>
        /// Byte 1 is the sum of the mode and node ids; frequency, gain and q then take two bytes
        /// each at offsets 2, 4 and 6. Because every preset in MyDevice has id 0, byte 1 is in
        /// practice the node id 1 to 5. Callers pass gain and q already scaled by GainToDevice and
        /// QToDevice.
        /// </summary>
        public static byte[] WriteNode(int mode, int node, int frequency, int gain, int q)
        {
            // 01 0E 01 6C 00 13 00 00
            byte[] payload = new byte[]
            {
                0x01, (byte)(mode + node), 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };

            CSLUtility.WriteIntBE(frequency, payload, 2, 2);
            CSLUtility.WriteIntBE(gain, payload, 4, 2);
            CSLUtility.WriteIntBE(q, payload, 6, 2);
            return PackPayload(payload);
        }

        public static byte[] ReadNode(int mode, int node)
        {
            // 02 01 00 00 00 00 00 00
            byte[] payload = new byte[]
            {
                0x02, (byte)(mode + node), 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };
            return PackPayload(payload);
        }

        /// <summary>
        /// Reads seven bytes starting at offset: a byte whose high nibble is the mode and low
        /// nibble the node, then three two-byte fields. The mode nibble is left unshifted, so byte
        /// 0x13 gives modeId 0x10 and nodeId 3.
        /// </summary>
        public static NodeData ParseNodeData(byte[] data, int offset)
        {
            NodeData nodeData;

            byte modeIdAndNodeId = data[offset];
            nodeData.modeId = modeIdAndNodeId & 0xf0;
            nodeData.nodeId = modeIdAndNodeId & 0x0f;
            nodeData.frequency = CSLUtility.ToIntBE(data, offset + 1, 2);
            int uGain = CSLUtility.ToIntBE(data, offset + 3, 2);
            int gain;
            // Treats the 16-bit field as two's complement. For example, 0xFFEC (65516) is at least
            // 0x8000, so gain becomes 65516 − 65536 = −20, which GainFromDevice turns into −2.0.
            if (uGain < 0x8000)
                gain = uGain;
            else
                gain = uGain - 65536;   // !!! note that gain value is negative
            nodeData.gain = gain;
            nodeData.q = CSLUtility.ToIntBE(data, offset + 5, 2);

            return nodeData;
        }

        public static byte[] SelectMode(int mode)
        {
            // 03 03 00 00 00 00 00 00
            byte[] payload = new byte[]
            {
                0x03, (byte)mode, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };
            return PackPayload(payload);
        }
        public static byte[] ReadStatus()
        {
            byte[] payload = new byte[]
            {
                0x04, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };
            return PackPayload(payload);
        }
        public static StatusData ParseStatusData(byte[] data, int offset)
        {
            StatusData statusData;

            statusData.eqMode = data[offset++];
            statusData.ancMode = data[offset++];
            return statusData;
        }

        /// <summary>
        /// Only payload byte 3 carries the ANC mode; bytes 1 and 2 stay zero.
        /// </summary>
        public static byte[] WriteStatus(int ancMode)
        {
            byte[] payload = new byte[]
            {
                0x05, 0x00, 0x00, (byte)ancMode, 0x00, 0x00, 0x00, 0x00
            };
            return PackPayload(payload);
        }

        public static byte[] CheckConnection()
        {
            byte[] payload = new byte[]
            {
                0x06, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };
            return PackPayload(payload);
        }

        public static byte[] SaveChanges()
        {
            byte[] payload = new byte[]
            {
                0x07, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };
            return PackPayload(payload);
        }

        public static byte[] ReadSettings()
        {
            byte[] payload = new byte[]
            {
                0x08, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };
            return PackPayload(payload);
        }

        public static byte[] ReadFirmwareVersion()
        {
            byte[] payload = new byte[]
            {
                0x0B, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };
            return PackPayload(payload);
        }

        public static FirmwareVersionData ParseFirmwareVersionData(byte[] data, int offset)
        {
            FirmwareVersionData firmwareVersionData;
            firmwareVersionData.headPhoneModel = CSLUtility.ToIntBE(data, offset, 2);
            firmwareVersionData.version = CSLUtility.ToIntBE(data, offset + 2, 2);
            firmwareVersionData.year = data[offset + 4];
            firmwareVersionData.month = data[offset + 5];
            firmwareVersionData.day = data[offset + 6];
            return firmwareVersionData;
        }

        public static SettingsData ParseSettingsData(byte[] data, int offset)
        {
            SettingsData settingsData;
            settingsData.lightSensor = data[offset++] == 0x01;
            settingsData.touch = data[offset++] == 0x01;
            // The pre-increment skips one byte, so alwaysOn is read from offset + 3. This matches
            // WriteSettings, which places a zero at payload byte 3 and alwaysOn at byte 4. For
            // every flag, any byte other than 0x01 reads as false.
            settingsData.alwaysOn = data[++offset] == 0x01;
            return settingsData;
        }

        /// <summary>
        /// SettingToDevice supplies 0x00 or 0x01 for each flag. Byte 3 is left zero, which is why
        /// ParseSettingsData skips a byte before alwaysOn.
        /// </summary>
        public static byte[] WriteSettings(byte lightSensor, byte touch, byte alwaysOn)
        {
            byte[] payload = new byte[]
            {
                0x09, lightSensor, touch, 0x00, alwaysOn, 0x00, 0x00, 0x00
            };
            return PackPayload(payload);
        }

        public static byte[] FactoryReset()
        {
            byte[] payload = new byte[]
            {
                0x0A, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };
            return PackPayload(payload);
        }

        ////////////////
        // deserialize //
        /////////////

        private static bool ArrayEqual(byte[] a, int offset_a, byte[] b, int offset_b, int length)
        {
            for (int i = 0; i < length; i++)
            {
                if (a[offset_a + i] != b[offset_b + i])
                {
                    return false;
                }
            }
            return true;
        }
        //获取返回状态码
        public static CommandParseResult GetReceivedCommand(byte[] data)
        {
            // Walks the frame in two stages. The first is a 4-byte header of three fixed bytes
            // plus a payload length; the second is a fixed block compared over five bytes. On
            // success offset ends at 8 and length at data.Length − 8. The command is the byte
            // after the one at offset, data[9], and ParseReceivedData reads payload fields from
            // offset + 2.
            int offset = 0;
            int length = data.Length;
            try
            {
                // check length
                if (length < 4)
                {
                    throw new Exception("data too short for spp prefix");
                }
                // check spp head
                byte[] sppPrefix = new byte[] { 0xFF, 0x01, 0x00 };
                if (!ArrayEqual(data, offset, sppPrefix, 0, 3))
                {
                    throw new Exception("spp prefix mismatch");
                }
                // get command and payload length
                int payloadLength = data[offset + 3];
                offset += 4;
                // From here length counts the bytes after the first header, and the check requires
                // 4 + payloadLength of them. For example, a payload length of 8 needs data.Length
                // of at least 16.
                length -= 4;
                // check length
                if (length < 4 + payloadLength)
                {
                    throw new Exception("data too short for payload");
                }
                // check ble head
                byte[] blePrefix = new byte[] { 0x00, 0x0A, 0x82, 0x1A, 0x00 };
                // Five bytes are compared but offset advances by only four. The fifth compared
                // byte, data[8], must be 0x00, and it sits at the final offset, just before the
                // command byte.
                if (!ArrayEqual(data, offset, blePrefix, 0, 5))
                {
                    throw new Exception("ble prefix mismatch");
                }
                offset += 4;
                length -= 4;
            }
            catch (Exception exception)
            {
                // Any exception in the checks above is logged and turned into command −1, with
                // offset and length left at 0; ParseReceivedData casts that value to Command like
                // any other.
                Console.WriteLine("Parse received data failed: " + exception.Message);
                return new CommandParseResult
                {
                    command = -1
                };
            }
            // With offset at 8, the command is taken from data[9]. A 17-byte frame returns length
            // 9.
            return new CommandParseResult
            {
                command = data[offset + 1],
                offset = offset,
                length = length
            };
        }
    }


    /// <summary>
    /// device must be assigned before any command method runs, because each one reads from or
    /// writes to the model. The send methods and ParseReceivedData share that object.
    /// </summary>
    public class DeviceController
    {
        /// <summary>
        /// Preferences keys are this prefix plus a node index, for example node0 to node4 for five
        /// nodes.
        /// </summary>
        public static readonly string NodePrefix = "node";

        public MyDevice device { get; set; }

        /// <summary>
        /// Raised after a status reply has been applied, and also after a settings reply.
        /// </summary>
        public event EventHandler ReceivedStatusData;
        /// <summary>
        /// Raised whenever a check-connection reply arrives; its payload is not read.
        /// </summary>
        public event EventHandler ReceivedCheckConnectionData;

        public DeviceController()
        {
        }

        /// <summary>
        /// Sends the id of the mode at CurEqIndex, then blocks the calling thread for 150 ms with
        /// Thread.Sleep instead of awaiting like the other commands.
        /// </summary>
        public void SelectMode()
        {
            byte[] sendData = CommandSerializer.SelectMode(device.EqModeList[device.CurEqIndex].id);
            SendData(sendData);
            System.Threading.Thread.Sleep(150);
        }

        //把模式编号转换为设备模式编号
        public int ModeIndexFromDevice(int mode)
        {
            // Ignores its argument and returns CUSTOM_INDEX (4), so every node reply and status
            // reply is applied to the custom mode.
            return MyDevice.CUSTOM_INDEX;
        }

        private static int NodeIndexFromDevice(int node)
        {
            // Device node ids start at 1 while list indexes start at 0, so node 3 maps to index 2.
            return node - 1;
        }

        public void WriteNode(int modeIndex, int nodeIndex)
        {
            // Sends the node's current values. Only while App.bluetooth reports a connection does
            // it also store them as invariant-culture text such as 1000,-2.5,0.5 under NodePrefix
            // plus nodeIndex. The key holds no mode, so node i of every mode shares one
            // Preferences entry.
            EqMode eqMode = device.EqModeList[modeIndex];
            Node node = eqMode.listNodes[nodeIndex];
            byte[] sendData = CommandSerializer.WriteNode(eqMode.id, node.id, node.freq,
                GainToDevice(node.gain), QToDevice(node.q));
            SendData(sendData);
            if (App.bluetooth.IsDeviceConnected())
            {
                Preferences.Set(NodePrefix + nodeIndex, string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", node.freq, node.gain, node.q));
            }
        }

        private static float GainFromDevice(int gain)
        {
            // Device gain is in tenths, so 25 becomes 2.5.
            return ((float)gain) / 10;
        }

        private static int GainToDevice(float gain)
        {
            // The cast truncates toward zero, so 2.55 gives 25 and −2.55 gives −25. GainFromDevice
            // then returns 2.5 and −2.5, losing the last digit.
            return (int)(gain * 10);
        }

        private static float QFromDevice(int q)
        {
            // Device q is fixed point with 4096 as 1.0, so 2048 becomes 0.5.
            return ((float)q) / 4096;
        }

        private static int QToDevice(float q)
        {
            // For example, 0.5 × 4096 = 2048; any fraction finer than 1/4096 is cut off by the
            // cast.
            return (int)(q * 4096);
        }

        /// <summary>
        /// Requests the five nodes one at a time, 100 ms apart, without waiting for replies;
        /// ParseReceivedData applies those later. Because ModeIndexFromDevice returns CUSTOM_INDEX,
        /// the replies land in the custom mode whichever modeIndex was requested.
        /// </summary>
        public async System.Threading.Tasks.Task ReadEqMode(int modeIndex)
        {
            EqMode mode = device.EqModeList[modeIndex];
            for (int i = 0; i < MyDevice.MAX_EQ_NODE_COUNT; i++)
            {
                Node node = mode.listNodes[i];
                byte[] readData = CommandSerializer.ReadNode(mode.id, node.id);
                SendData(readData);
                await System.Threading.Tasks.Task.Delay(100);
            }
        }

        /// <summary>
        /// Writes all five nodes 100 ms apart, then calls SaveChanges on App.deviceController
        /// without awaiting it. The returned task can therefore finish before that save's own delay
        /// has passed.
        /// </summary>
        public async System.Threading.Tasks.Task WriteEqMode(int modeIndex)
        {
            EqMode mode = device.EqModeList[modeIndex];
            for (int i = 0; i < MyDevice.MAX_EQ_NODE_COUNT; i++)
            {
                Node node = mode.listNodes[i];
                byte[] writeData = CommandSerializer.WriteNode(mode.id, node.id, node.freq,
                    GainToDevice(node.gain), QToDevice(node.q));
                SendData(writeData);
                System.Console.WriteLine("write node: mode=" + mode.id
                    + ", node=" + node.id
                    + ", frequency=" + node.freq
                    + ", gain=" + GainToDevice(node.gain)
                    + ", q=" + QToDevice(node.q));
                await System.Threading.Tasks.Task.Delay(100);
            }
            App.deviceController.SaveChanges();
        }

        public async System.Threading.Tasks.Task ReadStatus()
        {
            byte[] readData = CommandSerializer.ReadStatus();
            SendData(readData);
            // Every async command here follows this send-then-wait pattern. The delay only spaces
            // out frames for callers that await commands in sequence; it does not wait for a
            // reply.
            await System.Threading.Tasks.Task.Delay(100);
        }

        //把anc的值转换为设备设置的闭中编号的值8个模式--2设置静音
        private static int AncToDevice(float anc)
        {
            // Maps 1 to 0 and 0 to 7. Midpoints round to even, so 0.5 gives 7 × 0.5 = 3.5, which
            // rounds to 4.
            return (int)Math.Round(7 * (1 - anc));
        }

        //把设备传来的编号转换为anc的强度
        private static float AncFromDeviceEnvMode(int env)
        {
            //大于4就直接返回静音状态0
            if (env >= 4)
            {
                // Below 4 the strength falls in quarters, so env 0 gives 1, env 2 gives 0.5 and
                // env 3 gives 0.25.
                return 0;
            }
            //小于就计算强度返回出去
            return 1 - (float)env / 4;
        }

        //把amp的值转换为设备设置的闭中编号的值8个模式--2设置静音
        private static int AmpToDevice(float amp)
        {
            //amp声比转environment
            return (int)Math.Round(7 * (1 - amp));
        }

        /// <summary>
        /// Spreads the range 0 to 7 back onto 1 to 0. For example, 3 gives about 0.571, which
        /// AmpToDevice rounds back to 3.
        /// </summary>
        private static float AmpFromDevice(int amp)
        {
            //编号转声比的值
            return 1 - (float)amp / 7;
        }

        /// <summary>
        /// Only the ANC mode is sent; AncValue and AmpValue are not part of this frame.
        /// </summary>
        public async System.Threading.Tasks.Task WriteStatus()
        {
            int ancMode = (int)device.CurAncMode;
            byte[] writeData = CommandSerializer.WriteStatus(ancMode);
            SendData(writeData);
            await System.Threading.Tasks.Task.Delay(100);
        }

        public async System.Threading.Tasks.Task CheckConnection()
        {
            byte[] readData = CommandSerializer.CheckConnection();
            SendData(readData);
            await System.Threading.Tasks.Task.Delay(200);
        }

        public async System.Threading.Tasks.Task SaveChanges()
        {
            byte[] writeData = CommandSerializer.SaveChanges();
            SendData(writeData);
            await System.Threading.Tasks.Task.Delay(100);
        }

        public async System.Threading.Tasks.Task ReadSettings()
        {
            byte[] readData = CommandSerializer.ReadSettings();
            SendData(readData);
            await System.Threading.Tasks.Task.Delay(100);
        }

        public async System.Threading.Tasks.Task ReadFirmwareVersion()
        {
            byte[] readData = CommandSerializer.ReadFirmwareVersion();
            SendData(readData);
            await System.Threading.Tasks.Task.Delay(100);
        }

        private static byte SettingToDevice(bool setting)
        {
            return (byte)(setting ? 0x01 : 0x00);
        }

        /// <summary>
        /// Sends all three flags from device.Settings in one frame, so update the model first and
        /// then call this.
        /// </summary>
        public async System.Threading.Tasks.Task WriteSettings()
        {
            byte[] writeData = CommandSerializer.WriteSettings(SettingToDevice(device.Settings.lightSensor),
                SettingToDevice(device.Settings.touch),
                SettingToDevice(device.Settings.alwaysOn));
            SendData(writeData);
            await System.Threading.Tasks.Task.Delay(100);
        }

        public async System.Threading.Tasks.Task FactoryReset()
        {
            byte[] writeData = CommandSerializer.FactoryReset();
            SendData(writeData);
            await System.Threading.Tasks.Task.Delay(100);
        }

        /// <summary>
        /// Every command frame leaves through this single call to App.bluetooth.
        /// </summary>
        private void SendData(byte[] data)
        {
            App.bluetooth.SendDataToDevice(data);
        }

        /// <summary>
        /// Dispatches on the command code from GetReceivedCommand. Replies that carry no data are
        /// only logged, and check-connection also raises its event. Data replies are applied only
        /// if result.length, the byte count after the 8-byte header, covers the fields read from
        /// result.offset + 2.
        /// </summary>
        public void ParseReceivedData(byte[] data)
        {
            CommandParseResult result = CommandSerializer.GetReceivedCommand(data);
            Command command = (Command)result.command;
            switch (command)
            {
                case Command.WriteNode:
                    System.Console.WriteLine("recevied msg: write node ok");
                    break;
                case Command.ReadNode:
                    System.Console.WriteLine("recevied msg: node data");
                    // ParseNodeData reads data[10] to data[16]. A length of at least 9 means
                    // data.Length is at least 17, so every read is in range.
                    if (result.length >= 1 + 8)
                    {
                        NodeData nodeData = CommandSerializer.ParseNodeData(data, result.offset + 2);
                        // The high nibble is shifted down here because ParseNodeData leaves it in
                        // place. ModeIndexFromDevice then ignores the value.
                        int modeIndex = ModeIndexFromDevice(nodeData.modeId >> 4);
                        if (modeIndex >= device.EqModeList.Count)
                        {
                            break;
                        }
                        int nodeId = NodeIndexFromDevice(nodeData.nodeId);
                        EqMode eqMode = device.EqModeList[modeIndex];
                        Node node = eqMode.listNodes[nodeId];
                        node.freq = nodeData.frequency;
                        node.gain = GainFromDevice(nodeData.gain);
                        node.q = QFromDevice(nodeData.q);
                        System.Console.WriteLine("updated node: mode=" + modeIndex
                            + ", node=" + nodeId
                            + ", frequency=" + node.freq
                            + ", gain=" + node.gain
                            + ", q=" + node.q);
                    }
                    break;
                case Command.SelectMode:
                    System.Console.WriteLine("recevied msg: select mode ok");
                    break;
                case Command.ReadStatus:
                    // Status occupies data[10] and data[11], and this check requires data.Length
                    // to be at least 16.
                    if (result.length >= 8)
                    {
                        StatusData statusData = CommandSerializer.ParseStatusData(data, result.offset + 2);
                        System.Console.WriteLine("received msg: status data, " + statusData.ToString());
                        int modeIndex = ModeIndexFromDevice(statusData.eqMode);
                        // With ModeIndexFromDevice returning 4 and the six modes MyDevice creates,
                        // this branch is not taken, so a status reply sets CurEqIndex to the
                        // custom mode.
                        if (modeIndex == -1 || modeIndex >= device.EqModeList.Count)
                        {
                            // mode is out of index, just ignore
                            System.Console.WriteLine("unsupported eq mode for this device.");
                        }
                        else
                        {
                            device.CurEqIndex = modeIndex;
                            System.Console.WriteLine("updated status: CurMode={0}", device.EqModeList[device.CurEqIndex].Name);
                        }
                        // The same raw byte sets both CurAncMode and AncValue; AmpValue is only
                        // logged here, not updated.
                        device.CurAncMode = (AncMode)statusData.ancMode;
                        device.AncValue = AncFromDeviceEnvMode(statusData.ancMode);

                        System.Console.WriteLine("updated status: EnvMode={0}, AncValue={1:F2}, AmpValue={2:F2}",
                            device.CurAncMode, device.AncValue, device.AmpValue);
                        ReceivedStatusData?.Invoke(this, EventArgs.Empty);
                    }
                    break;
                case Command.WriteStatus:
                    System.Console.WriteLine("recevied msg: write status ok");
                    break;
                case Command.CheckConnection:
                    System.Console.WriteLine("recevied msg: check connection ok");
                    ReceivedCheckConnectionData?.Invoke(this, EventArgs.Empty);
                    break;
                case Command.SaveChanges:
                    System.Console.WriteLine("recevied msg: save changes ok");
                    break;
                case Command.ReadSettings:
                    // ParseSettingsData reads up to data[13], which a length of at least 6
                    // (data.Length at least 14) covers.
                    if (result.length >= 6)
                    {
                        SettingsData settingsData = CommandSerializer.ParseSettingsData(data, result.offset + 2);
                        device.Settings = settingsData;
                        System.Console.WriteLine("updated settings: lightSensor={0}, touch={1},alwaysOn={2}",
                        settingsData.lightSensor, settingsData.touch, settingsData.alwaysOn);
                        // Settings replies reuse ReceivedStatusData, so handlers of that event run
                        // for both status and settings updates.
                        ReceivedStatusData?.Invoke(this, EventArgs.Empty);
                    }
                    break;
                case Command.WriteSettings:
                    System.Console.WriteLine("recevied msg: write settings ok");
                    break;
                case Command.FactoryReset:
                    System.Console.WriteLine("recevied msg: factory reset ok");
                    break;
                case Command.ReadFirmwareVersion:
                    // The seven version bytes start at result.offset + 2.
                    if (result.length >= 2 + 7)
                    {
                        // ParseFirmwareVersionData reads up to data[16], and a length of at least
                        // 9 means data.Length is at least 17.
                        FirmwareVersionData firmwareVersionData = CommandSerializer.ParseFirmwareVersionData(data, result.offset + 2);
                        device.FirmwareVersion = firmwareVersionData;
                        System.Console.WriteLine("updated firmwareVersion: " + firmwareVersionData.ToString());
                    }
                    break;
            }
        }

        /// <summary>
        /// Sends SelectMode(0) when the current mode is not the custom one. It then picks the first
        /// preset whose node frequencies all equal the custom mode's, ignoring gain and q. For
        /// example, custom nodes at 30, 500, 0, 0 and 0 Hz match Pop at index 0 first.
        /// </summary>
        public void GetRealEqIndex()
        {
            if (device.CurEqIndex != MyDevice.CUSTOM_INDEX)
            {
                byte[] sendData = CommandSerializer.SelectMode(0);
                SendData(sendData);
            }

            Console.WriteLine("====read=device.CurEqIndex=" + device.CurEqIndex);
            // Set to custom before the search so that it stays the result when no preset matches.
            device.CurEqIndex = MyDevice.CUSTOM_INDEX;
            EqMode curMode = device.EqModeList[MyDevice.CUSTOM_INDEX];
            for (int modeIndex = 0; modeIndex < device.EqModeList.Count; modeIndex++)
            {
                if (modeIndex == MyDevice.CUSTOM_INDEX)
                    continue;
                bool isSame = true;
                EqMode checkMode = device.EqModeList[modeIndex];
                for (int nodeIndex = 0; nodeIndex < curMode.listNodes.Count; nodeIndex++)
                {
                    if (curMode.listNodes[nodeIndex].freq != checkMode.listNodes[nodeIndex].freq)
                    {
                        isSame = false;
                        break;
                    }
                }
                if (isSame)
                {
                    device.CurEqIndex = modeIndex;
                    break;
                }
            }
        }

        /// <summary>
        /// Works in one of two directions depending on the current mode. Outside the custom mode,
        /// it loads saved node values from Preferences into the custom mode, skipping entries that
        /// are blank or do not split into exactly three parts. In the custom mode, it saves the
        /// custom nodes back. Both directions use the invariant culture, matching WriteNode, so the
        /// decimal separator is '.'.
        /// </summary>
        public void ReadRealCustomizeEqData()
        {
            if (device.CurEqIndex != MyDevice.CUSTOM_INDEX)
            {
                for (int nodeIndex = 0; nodeIndex < MyDevice.MAX_EQ_NODE_COUNT; nodeIndex++)
                {
                    string values = Preferences.Get(NodePrefix + nodeIndex, "");
                    if (!string.IsNullOrWhiteSpace(values))
                    {
                        string[] parts = values.Split(',');
                        EqMode curMode = device.EqModeList[MyDevice.CUSTOM_INDEX];
                        Node node = curMode.listNodes[nodeIndex];
                        if (parts.Length == 3)
                        {
                            node.freq = int.Parse(parts[0], CultureInfo.InvariantCulture);
                            node.gain = float.Parse(parts[1], CultureInfo.InvariantCulture);
                            node.q = float.Parse(parts[2], CultureInfo.InvariantCulture);
                        }

                    }
                }
            }
            else
            {
                EqMode curMode = device.EqModeList[device.CurEqIndex];
                for (int nodeIndex = 0; nodeIndex < MyDevice.MAX_EQ_NODE_COUNT; nodeIndex++)
                {
                    Node node = curMode.listNodes[nodeIndex];
                    Preferences.Set(NodePrefix + nodeIndex, string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", node.freq, node.gain, node.q));
                }
            }
        }
    }
}
