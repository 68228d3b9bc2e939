/*
 * Lists two permission kinds, Recording and Location, as an enum.
 */
namespace ZalleNor.Permissions
{
    public enum CrossPermission
    {
        Recording,
        Location
    }
}
