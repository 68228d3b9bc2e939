/*
 * Turns command requests into frames built by Gaia.Frame, publishes a readable trace of each one
 * through MessagingCenter and hands the frame to the Bluetooth connection in App. Requests with a
 * null payload or no payload go through the two-argument SendCommand, and all others go through
 * the four-argument one. RegisterNotification builds a one-byte payload for a chosen subset of
 * events and sends it with the register-notification command.
 */
using System;
using Xamarin.Forms;

namespace Zalvito.Data
{
    public class GaiaLink
    {
        public enum Message
        {
            PACKET, CONNECTED, ERROR, DEBUG, DISCONNECTED, STREAM
        };

        public void SendCommand(int vendorId, int commandId, byte[] payload, int payloadLength)
        {
            byte[] data = Gaia.Frame(vendorId, commandId, payload, payloadLength);
            if (data == null)
            {
                Console.WriteLine("sendCommand error:sending failed");
                // Subscribers receive the failure as the message name "ERROR", which is the enum
                // member's name turned into a string.
                MessagingCenter.Send(this, Message.ERROR.ToString());
            }
            else
            {
                // The trace line itself is used as the MessagingCenter message name, e.g. "→ 000A
                // 4001 12" when registering VMU_PACKET.
                string line = "\u2192 " + Gaia.Hexw(vendorId) + " " + Gaia.Hexw(commandId);
                foreach (byte b in payload)
                    line += " " + Gaia.Hexb(b);
                Console.WriteLine("SendCommand:" + line);
                MessagingCenter.Send(this, line);
                // The returned task is not awaited. The write itself still runs before SendCommand
                // returns because it comes before the first await, but the 50 ms delay is not
                // waited for.
                SendCommandData(data, commandId);
            }
        }

        public void SendCommand(int vendorId, int commandId)
        {
            byte[] data = Gaia.Frame(vendorId, commandId);
            if (data == null)
            {
                Console.WriteLine("sendCommand error:sending failed");
                MessagingCenter.Send(this, Message.ERROR.ToString());
            }
            else
            {
                string line = "\u2192 " + Gaia.Hexw(vendorId) + " " + Gaia.Hexw(commandId);
                Console.WriteLine("sendCommand:" + line);
                MessagingCenter.Send(this, line);
                SendCommandData(data, commandId);
            }

        }

        /**
         * Send the command.
         */
        private async System.Threading.Tasks.Task SendCommandData(byte[] data, int commandId)
        {
            Console.WriteLine("send command 0x" + Gaia.Hexw(commandId));
            // A frame that could not be written is reported like one that could not be built.
            if (!App.bluetooth.SendDataToDevice(data))
            {
                MessagingCenter.Send(this, Message.ERROR.ToString());
            }
            // The task completes 50 ms after the write, which spaces out sends only for a caller
            // that awaits it.
            await System.Threading.Tasks.Task.Delay(50);
        }

        public void SendCommand(int vendorId, int commandId, byte[] payload)
        {
            // A null payload is routed to the two-argument overload, whose trace line carries no
            // payload bytes.
            if (payload == null)
            {
                SendCommand(vendorId, commandId);
                return;
            }
            SendCommand(vendorId, commandId, payload, payload.Length);
        }

        /**
         * Register a new notification. Once registered, every time the application will send a notification for this event, the
         * connected device will receive it.
         */
        public void RegisterNotification(Gaia.EventId eventId)
        {
            byte[] payload;
            // Events not listed here fall to default and send nothing. These include the RSSI and
            // battery thresholds, PIO_CHANGED, KEY, DFU_STATE and UART_RECEIVED_DATA.
            switch (eventId)
            {
                case Gaia.EventId.START:
                case Gaia.EventId.DEVICE_STATE_CHANGED:
                case Gaia.EventId.DEBUG_MESSAGE:
                case Gaia.EventId.BATTERY_CHARGED:
                case Gaia.EventId.CHARGER_CONNECTION:
                case Gaia.EventId.CAPSENSE_UPDATE:
                case Gaia.EventId.USER_ACTION:
                case Gaia.EventId.SPEECH_RECOGNITION:
                case Gaia.EventId.AV_COMMAND:
                case Gaia.EventId.REMOTE_BATTERY_LEVEL:
                case Gaia.EventId.VMU_PACKET:
                    payload = new byte[1];

                    // The enum value is the payload byte. VMU_PACKET sends 18, which gives the
                    // frame FF 01 00 01 00 0A 40 01 12.
                    payload[0] = (byte)eventId;
                    SendCommand(Gaia.VENDOR_CSR, Gaia.COMMAND_REGISTER_NOTIFICATION, payload);
                    break;
                default:
                    break;
            }
        }
    }
}
