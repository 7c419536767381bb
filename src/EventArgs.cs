/*
 * Two event argument types that carry host results. PermissionOverviewEventArgs holds one
 * permission's id and value. PermissionErrorEventArgs holds a failed permission request:
 * connection handle, message, host error code, return code and permission id. Both are immutable,
 * with every value set in the constructor.
 */
using System;
using TeamSpeak;

namespace SaltyChat
{
    public class PermissionOverviewEventArgs : EventArgs
    {
        public uint PermissionId { get; }

        public int PermissionValue { get; }

        public PermissionOverviewEventArgs(uint permissionId, int permissionValue)
        {
            PermissionId = permissionId;
            PermissionValue = permissionValue;
        }
    }

    public class PermissionErrorEventArgs : EventArgs
    {
        public ulong ServerConnectionHandlerId { get; }

        public string ErrorMessage { get; }

        /// <summary>
        /// This Error resolves to the host's TeamSpeak error enum, not to the protocol's
        /// Model.Error.
        /// </summary>
        public Error Error { get; }

        public string ReturnCode { get; }

        public uint FailedPermissionId { get; }

        public PermissionErrorEventArgs(ulong serverConnectionHandlerId, string errorMessage, Error error, string returnCode, uint failedPermissionId)
        {
            ServerConnectionHandlerId = serverConnectionHandlerId;
            ErrorMessage = errorMessage;
            Error = error;
            ReturnCode = returnCode;
            FailedPermissionId = failedPermissionId;
        }
    }
}
