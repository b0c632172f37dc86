/*
 * Defines a three-level status enumeration with explicit integer values zero, one and two.
 */
namespace Dravonex.Protocols
{
    public enum StatusType
    {
        Ok = 0,
        Error = 1,
        Warning = 2
    }
}
