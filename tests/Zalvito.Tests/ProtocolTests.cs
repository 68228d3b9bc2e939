/*
 * Tests the frame encoding and decoding directly on the data classes, without starting the
 * launcher. Reply builds a headset reply with an eight-byte header, a zero byte and then the
 * command and its data. The single-class tests check CommandSerializer's node frames and frame
 * checks, DeviceController's reply parsing, Gaia's check byte and size limit and VMUPacket's
 * length handling. One test drives the private stream splitter of Zalvito.Droid.Bluetooth through
 * reflection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;
using Zalvito.Data;

namespace Zalvito.Tests
{
    /// <summary>
    /// The frame rules that the headset jobs rest on, with no host.
    /// </summary>
    public class ProtocolTests
    {
        static byte[] Reply(params byte[] commandAndData)
        {
            // The length byte counts the zero byte plus the command and data; for example,
            // Reply(0x06) gives 0x02, so the whole frame is 10 bytes.
            var frame = new List<byte> { 0xFF, 0x01, 0x00, (byte)(commandAndData.Length + 1), 0x00, 0x0A, 0x82, 0x1A, 0x00 };
            frame.AddRange(commandAndData);
            return frame.ToArray();
        }

        [Fact]
        public void WriteNodeFrameCarriesNegativeGainInTwosComplement()
        {
            // 500 becomes 0x01F4, -80 becomes 0xFFB0 in 16-bit two's complement and 2048 becomes
            // 0x0800, each sent high byte first.
            byte[] frame = CommandSerializer.WriteNode(0, 2, 500, -80, 2048);
            Assert.Equal(new byte[] { 0xFF, 0x01, 0x00, 0x08, 0x00, 0x0A, 0x02, 0x1A, 0x01, 0x02, 0x01, 0xF4, 0xFF, 0xB0, 0x08, 0x00 }, frame);
        }

        [Fact]
        public void GetReceivedCommandRejectsBadFrames()
        {
            // Each case below breaks one rule: this one is too short for a header.
            Assert.Equal(-1, CommandSerializer.GetReceivedCommand(new byte[] { 0xFF, 0x01 }).command);
            // The first byte is 0xFE instead of 0xFF.
            Assert.Equal(-1, CommandSerializer.GetReceivedCommand(new byte[] { 0xFE, 0x01, 0x00, 0x02, 0x00, 0x0A, 0x82, 0x1A, 0x00, 0x06 }).command);
            // The length byte says 9, but only two bytes follow the eight-byte header.
            Assert.Equal(-1, CommandSerializer.GetReceivedCommand(new byte[] { 0xFF, 0x01, 0x00, 0x09, 0x00, 0x0A, 0x82, 0x1A, 0x00, 0x06 }).command);
            // Byte 6 is 0x02, as in a sent frame, instead of the 0x82 of a reply.
            Assert.Equal(-1, CommandSerializer.GetReceivedCommand(new byte[] { 0xFF, 0x01, 0x00, 0x02, 0x00, 0x0A, 0x02, 0x1A, 0x00, 0x06 }).command);
            CommandParseResult ok = CommandSerializer.GetReceivedCommand(Reply(0x06));
            Assert.Equal(6, ok.command);
            // The result's length is the frame's length byte, 2 for one command byte.
            Assert.Equal(2, ok.length);
        }

        [Fact]
        public void ParseReceivedDataUpdatesStatusNodeAndSettings()
        {
            var controller = new DeviceController { device = new MyDevice() };
            int events = 0;
            controller.ReceivedStatusData += (s, e) => events++;

            // The test expects the 0x04 reply with these bytes to set the current ANC mode to
            // VeryQuiet.
            controller.ParseReceivedData(Reply(0x04, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00));
            Assert.Equal(AncMode.VeryQuiet, controller.device.CurAncMode);

            // The raw gain -80 and Q 2048 are expected back as -8 dB and 0.5, on the custom mode's
            // node at index 2.
            controller.ParseReceivedData(Reply(0x02, 0x03, 0x01, 0xF4, 0xFF, 0xB0, 0x08, 0x00));
            Node node = controller.device.EqModeList[MyDevice.CUSTOM_INDEX].listNodes[2];
            Assert.Equal(500, node.freq);
            Assert.Equal(-8f, node.gain);
            Assert.Equal(0.5f, node.q);

            controller.ParseReceivedData(Reply(0x08, 0x01, 0x00, 0x00, 0x01));
            Assert.True(controller.device.Settings.lightSensor);
            Assert.False(controller.device.Settings.touch);
            Assert.True(controller.device.Settings.alwaysOn);

            // A settings reply too short for its fields changes nothing.
            controller.ParseReceivedData(Reply(0x08, 0x00, 0x01));
            // The value set by the earlier full reply survives the short one.
            Assert.True(controller.device.Settings.lightSensor);
            // Only two of the four replies raise ReceivedStatusData.
            Assert.Equal(2, events);
        }

        [Fact]
        public void GaiaFrameAddsCheckByteAndRefusesOversizePayload()
        {
            byte[] frame = Gaia.Frame(Gaia.VENDOR_CSR, Gaia.COMMAND_VM_UPGRADE_CONTROL, new byte[] { 0x13 }, (byte)Gaia.FLAG_CHECK);
            // The eight-byte header, one payload byte and one check byte.
            Assert.Equal(10, frame.Length);
            byte check = 0;
            for (int i = 0; i < 9; i++)
                check ^= frame[i];
            // With FLAG_CHECK set, the last byte is the XOR of every byte before it.
            Assert.Equal(check, frame[9]);
            // Without payload or flag, the frame is just the eight-byte header.
            Assert.Equal(new byte[] { 0xFF, 0x01, 0x00, 0x00, 0x00, 0x0A, 0x06, 0x40 }, Gaia.Frame(Gaia.VENDOR_CSR, Gaia.COMMAND_VM_UPGRADE_CONNECT));
            // One byte over MAX_PAYLOAD yields null instead of a frame.
            Assert.Null(Gaia.Frame(Gaia.VENDOR_CSR, Gaia.COMMAND_VM_UPGRADE_DATA, new byte[Gaia.MAX_PAYLOAD + 1]));
        }

        [Fact]
        public void UpdateReadsAreSplitIntoWholePacketsAcrossReadsAndPastStrayBytes()
        {
            Zalvito.Droid.Bluetooth.Init(new Android.App.Activity());
            var bluetooth = new Zalvito.Droid.Bluetooth { CurDevice = Android.Bluetooth.BluetoothAdapter.DefaultAdapter.GetRemoteDevice("00:0D:18:3A:67:02") };
            var packets = new List<byte[]>();
            bluetooth.DeviceDataReceived += (s, e) => packets.Add(e.Data);
            MethodInfo scanStream = typeof(Zalvito.Droid.Bluetooth).GetMethod("scanStream", BindingFlags.Instance | BindingFlags.NonPublic);
            // In these frames byte 3 counts the bytes after the eight-byte header: 1 for the ack,
            // 5 for the notification.
            byte[] ack = { 0xFF, 0x01, 0x00, 0x01, 0x00, 0x0A, 0x86, 0x42, 0x00 };
            byte[] notification = { 0xFF, 0x01, 0x00, 0x05, 0x00, 0x0A, 0x40, 0x03, 0x12, 0x02, 0x00, 0x01, 0x00 };

            // A stray byte, the ack and the head of the notification in one read, its rest in the next.
            byte[] first = new byte[] { 0x00 }.Concat(ack).Concat(notification.Take(6)).ToArray();
            // scanStream is private, so it is called through reflection with a buffer and its used
            // length.
            scanStream.Invoke(bluetooth, new object[] { first, first.Length });
            scanStream.Invoke(bluetooth, new object[] { notification.Skip(6).ToArray(), notification.Length - 6 });
            // The stray byte is dropped, and the split notification comes out whole only after the
            // second read.
            Assert.Equal(new[] { ack, notification }, packets);
        }

        [Fact]
        public void VmuPacketRefusesShortAndInconsistentInput()
        {
            // Two bytes cannot hold an opcode and a two-byte length.
            Assert.Equal(-1, VMUPacket.BuildPacketFromBytes(new byte[] { 0x04, 0x00 }).GetOpCode());
            // The length says 3, but only one data byte follows.
            Assert.Equal(-1, VMUPacket.BuildPacketFromBytes(new byte[] { 0x04, 0x00, 0x03, 0xAA }).GetOpCode());
            VMUPacket packet = VMUPacket.BuildPacketFromBytes(new byte[] { 0x04, 0x00, 0x02, 0xAA, 0xBB, 0xCC });
            Assert.Equal(4, packet.GetOpCode());
            // Only the two bytes the length names are data; the trailing 0xCC is ignored.
            Assert.Equal(new byte[] { 0xAA, 0xBB }, packet.GetData());
        }
    }
}
