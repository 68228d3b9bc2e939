/*
 * Declares three orientation values and a handler that forces landscape or portrait or reads the
 * current orientation.
 */
namespace Net.Galvonix.UI
{
    public enum DeviceOrientations
    {
        Undefined,
        Landscape,
        Portrait
    }

    public interface IOrientationHandler
    {
        void ForceLandscape();
        void ForcePortrait();
        DeviceOrientations GetOrientation();
    }
}
