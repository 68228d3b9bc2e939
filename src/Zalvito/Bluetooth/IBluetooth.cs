using System;
namespace Zalvito.Bluetooth
{
    /// <summary>
    /// Platform Bluetooth service. Events may be raised on worker threads, such as the connect or
    /// receive threads.
    /// </summary>
    public interface IBluetooth
    {
        #region 事件
        event EventHandler SearchingStarted;
        event EventHandler SearchTimeOut;
        event EventHandler<BluetoothScanEventArgs> DeviceFound;
        event EventHandler<BluetoothDeviceEventArgs> DeviceConnectFailed;
        event EventHandler<BluetoothDeviceEventArgs> DeviceReady;
        event EventHandler<BluetoothDeviceEventArgs> DeviceDisconnected;
        event EventHandler<BluetoothDeviceDataEventArgs> DeviceDataReceived;
        #endregion

        #region 属性
        /// <summary>
        /// 蓝牙设备类型
        /// </summary>
        BluetoothLESimpleDevice DeviceClass { get; set; }
        /// <summary>
        /// 当前设备的Key
        /// 在Android下查找方式为BroadCast，找到后返回的key值为HardwareID
        /// 在Android 7.1下，当device.profile=已配对时，通过BroadCast查找的key值为HardwareID，但是连接不上
        /// 在Android下，查找改为直接返回已配对列表，并通过查询列表获取到MAC作为key，currentDeviceKey即为列表查询到的MAC
        /// </summary>
        string CurrentDeviceKey { get; }
        /// <summary>
        /// Get whether Bluetooth is On
        /// </summary>
        bool IsBluetoothOn { get; }
        /// <summary>
        /// 耳机设备连接状态
        /// </summary>
        bool IsHeadsetConnected { get; }
        /// <summary>
        /// Get whether we are currently searching for devices
        /// </summary>
        bool IsSearching { get; }
        /// <summary>
        /// 设置设备关键字，设定到设备名称中包含该关键字的设备
        /// </summary>
        /// <value>The device key string.</value>
        string BluetoothDeviceNameFilter { get; set; }
        #endregion

        #region 共用成员方法
        /// <summary>
        /// 搜索设备
        /// </summary>
        void SearchForDevices();

        /// <summary>
        /// 关闭搜索
        /// </summary>
        void StopSearching();
        #endregion

        #region 设备成员方法
        /// <summary>
        /// 判断设备是否已经连接
        /// </summary>
        /// <returns><c>true</c>, if device connected was ised, <c>false</c> otherwise.</returns>
        bool IsDeviceConnected();

        /// <summary>
        /// 在开启设备扫描后查找到新设备并进行绑定。参数为要绑定的设备Key。
        /// 如果是绑定原始设备，则查找到该设备后直接进行绑定
        /// 如果是配对指令模式，则发送配对指令给设备，查找到用于指定的蓝牙设备并进行绑定
        /// 如果是配对按钮模式，则查找到新设备后直接绑定
        /// </summary>
        /// <param name="deviceKey">Address.</param>
        void ConnectDevice(string deviceKey);

        /// <summary>
        /// 断开设备连接
        /// </summary>
        void DisconnectDevice();

        /// <summary>
        /// 发送原始数据
        /// </summary>
        /// <returns><c>true</c>, if to device data was sent, <c>false</c> otherwise.</returns>
        /// <param name="data">Data.</param>
        bool SendDataToDevice(byte[] data);

        /// <summary>
        /// 开始接收设备数据
        /// </summary>
        void StartReceiveData();
        #endregion
    }
}
