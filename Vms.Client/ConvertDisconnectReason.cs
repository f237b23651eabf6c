/*
 * Translates the wrapper's server-monitor disconnect reason into the public DisconnectReason.
 * Connection failure, bad credentials, security failure and user cancellation map to ConnectError,
 * Unauthorized, InternalError and Cancelled. Any other value throws VmsClientCriticalException
 * with the message "Unknown " followed by that value.
 */
using Vms.Common;

namespace Vms.Client
{
    internal static class ConvertDisconnectReason
    {
        internal static Vms.Common.DisconnectReason Convert(HttpApiNetWrapper.ServerMonitor.DisconnectReason @enum)
        {
            switch (@enum)
            {
                case HttpApiNetWrapper.ServerMonitor.DisconnectReason.kConnectionFailed:
                    return Vms.Common.DisconnectReason.ConnectError;
                case HttpApiNetWrapper.ServerMonitor.DisconnectReason.kInvalidCredentials:
                    return Vms.Common.DisconnectReason.Unauthorized;
                case HttpApiNetWrapper.ServerMonitor.DisconnectReason.kInvalidSecurity:
                    return Vms.Common.DisconnectReason.InternalError;
                case HttpApiNetWrapper.ServerMonitor.DisconnectReason.kUserRequested:
                    return Vms.Common.DisconnectReason.Cancelled;
                default:
                    {
                        throw new VmsClientCriticalException(string.Format("Unknown {0}", @enum));
                    }
            }
        }
    }//ClassEnd

}//NamespaceEnd
