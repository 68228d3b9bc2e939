namespace Zalvito.Data
{
    /// <summary>
    /// Status codes returned by the device in response packets.
    /// </summary>
    enum Status
    {
        SUCCESS = 0x00, 				// Request successful.
        NOT_SUPPORTED = 0x01, 				// Command not implemented.
        NOT_AUTHENTICATED = 0x02, 				// Command not authenticated.
        INSUFFICIENT_RESOURCES = 0x03, 				// Insufficient resources.
        AUTHENTICATING = 0x04, 				// Authenticating user.
        INVALID_PARAMETER = 0x05, 				// Parameter value out of range.
        INCORRECT_STATE = 0x06, 				// Not in a valid state to perform command.
    }
    /// <summary>
    /// Command codes sent in requests to the headset.
    /// </summary>
    enum Command
    {
        WriteNode = 0x0001, //写节点
        ReadNode = 0x0002,  //读节点
        SelectMode = 0x0003,    //选择模式
        ReadStatus = 0x0004,  // 读取状态包括LDAC,ANC模式和DSP里面的参数
        WriteStatus = 0x0005,  // 写Ldac, anc模式
        CheckConnection = 0x0006,
        SaveChanges = 0x0007,

        ReadSettings = 0x0008,
        WriteSettings = 0x0009,

        FactoryReset = 0x000A,

        ReadFirmwareVersion = 0x000B,
    }

    /// <summary>
    /// One equaliser node: its mode, index, frequency, gain and Q.
    /// </summary>
    struct NodeData
    {
        public int modeId;
        public int nodeId;
        public int frequency;
        public int gain;
        public int q;
    }

    public struct SettingsData
    {
        public bool lightSensor;
        public bool touch;
        public bool alwaysOn;
    }

    /// <summary>
    /// Where a command's data lies within a received buffer.
    /// </summary>
    struct CommandParseResult
    {
        public int command;
        public int offset;
        public int length;
    }
}
