/*
 * Defines event-argument types that carry a device key, a device name or a received byte buffer,
 * plus two holders for a device's service UUID, its send and receive characteristic UUIDs and a
 * map from keys to further characteristic UUIDs. All event-argument values are fixed at
 * construction through private setters.
 */
using System;
using System.Collections.Generic;

namespace Zalvito.Bluetooth
{
    public class BluetoothScanEventArgs : EventArgs
    {
        /// <summary>
        /// The parameterless constructor leaves DeviceKey and DeviceName null, and the private
        /// setters mean the other constructor is the only way to fill them.
        /// </summary>
        public BluetoothScanEventArgs()
        { }

        public string DeviceKey { get; private set; }
        public string DeviceName { get; private set; }

        public BluetoothScanEventArgs(string deviceKey, string deviceName)
        {
            DeviceKey = deviceKey;
            DeviceName = deviceName;
        }
    }


    public class BluetoothDeviceEventArgs : EventArgs
    {
        public BluetoothDeviceEventArgs() { }

        public BluetoothDeviceEventArgs(string deviceKey)
        {
            DeviceKey = deviceKey;
        }

        public string DeviceKey { get; private set; }
    }

    public class BluetoothDeviceDataEventArgs : EventArgs
    {
        public BluetoothDeviceDataEventArgs()
        { }

        /// <summary>
        /// The array reference is stored as given, so later changes the caller makes to that array
        /// show through Data.
        /// </summary>
        public BluetoothDeviceDataEventArgs(string deviceKey, byte[] data)
        {
            DeviceKey = deviceKey;
            Data = data;
        }

        public string DeviceKey { get; private set; }

        public byte[] Data { get; private set; }
    }

    public class BluetoothLESimpleDevice
    {
        public string ServiceUUID { get; set; }
        public string CharacteristicSendUUID { get; set; }
        public string CharacteristicRecvUUID { get; set; }

        /// <summary>
        /// Not initialised here, so it stays null until a caller assigns a dictionary.
        /// </summary>
        public Dictionary<string, string> characteristics;
    }


    public class BluetoothSimpleDevice
    {
        public string strServiceUUID { get; private set; }
        public string strCharacteristicSendUUID { get; private set; }
        public string strCharacteristicRecvUUID { get; private set; }

        /// <summary>
        /// Created empty by the constructor and filled through addCharacteristic.
        /// </summary>
        public Dictionary<string, string> characteristics;
        public const string strDeviceInfoServiceUUID = "0000180a-0000-1000-8000-00805f9b34fb";
        public const string strSoftwareRevisionCharacteristicUUID = "00002a28-0000-1000-8000-00805f9b34fb";

        public BluetoothSimpleDevice(string serviceUUID, string sendUUID, string recvUUID)
        {
            strServiceUUID = serviceUUID;
            strCharacteristicSendUUID = sendUUID;
            strCharacteristicRecvUUID = recvUUID;
            characteristics = new Dictionary<string, string>();
        }

        public void addCharacteristic(string key, string uuid)
        {
            // Dictionary.Add throws ArgumentException when the key is already present, so each key
            // can be registered only once.
            characteristics.Add(key, uuid);
        }
    }

}
