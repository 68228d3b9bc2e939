/*
 * Four connection status values, from AllInOne through Audio and Control to Done.
 */
namespace Zalvito
{
    public enum BluetoothConnectStatus
    {
        AllInOne,
        Audio,
        Control,
        Done
    }
}
