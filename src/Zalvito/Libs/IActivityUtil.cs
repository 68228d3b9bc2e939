namespace Zalvito.Libs
{
    /// <summary>
    /// The platform activity as seen by the shared pages: the sender type of the activity's
    /// "BluetoothDisConnected" and AndroidOnBackPressed messages.
    /// </summary>
    public interface IActivityUtil
    {
    }
}
