/*
 * Disconnect causes; InternalError has value 0, the default when unset.
 */
namespace Vms.Common {
    public enum DisconnectReason {
        InternalError,
        Unauthorized,
        Cancelled,
        ConnectError
    }
}
