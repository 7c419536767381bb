/*
 * Wraps a host connection handle and queries it through Base.TS3Functions, with nothing cached:
 * every property read is a fresh call. List results arrive as native zero-ended arrays that are
 * copied into new Client or Server objects and then freed. String results go through
 * Base.TakeHostString. A failing list call yields an empty list, a failing client-ID lookup gives
 * a null LocalClient, and a failing self-variable read gives false.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;

namespace TeamSpeak
{
    /// <summary>
    /// A server connection of the host, known by its connection handle.
    /// </summary>
    public class Server
    {
        public ulong Id { get; }

        public string UniqueIdentifier
        {
            get
            {
                uint error = Base.TS3Functions.getServerVariableAsString(Id, (UIntPtr) (uint) VirtualServerProperty.VIRTUALSERVER_UNIQUE_IDENTIFIER, out IntPtr result);
                return Base.TakeHostString(error, result);
            }
        }

        /// <summary>
        /// A new Client is built on every read, so compare clients by Id rather than by reference.
        /// </summary>
        public Client LocalClient => Base.TS3Functions.getClientID(Id, out ushort clientId) == (uint) Error.ERROR_ok ? new Client(this, clientId) : null;

        public IEnumerable<Client> Clients
        {
            get
            {
                List<Client> clients = new List<Client>();
                if (Base.TS3Functions.getClientList(Id, out IntPtr list) != (uint) Error.ERROR_ok)
                    return clients;

                // Each entry is a 2-byte client ID and the loop stops at the first 0, so bytes for
                // 3, 7, 0 give clients 3 and 7. The signed read is cast back to ushort, so IDs
                // above 32767 survive.
                for (int i = 0; Marshal.ReadInt16(list, i * sizeof(ushort)) != 0; i++)
                    clients.Add(new Client(this, (ushort) Marshal.ReadInt16(list, i * sizeof(ushort))));

                // The buffer is released only after every ID has been copied into its Client.
                Base.TS3Functions.freeMemory(list);
                return clients;
            }
        }

        public Server(ulong serverConnectionHandlerId)
        {
            Id = serverConnectionHandlerId;
        }

        /// <summary>
        /// Every server connection the host has open, connected or not.
        /// </summary>
        public static IEnumerable<Server> GetServers()
        {
            List<Server> servers = new List<Server>();
            if (Base.TS3Functions.getServerConnectionHandlerList(out IntPtr list) != (uint) Error.ERROR_ok)
                return servers;

            // Same walk as for clients, but with 8-byte handles: handles 1 and 2 followed by 0
            // give two Server objects.
            for (int i = 0; Marshal.ReadInt64(list, i * sizeof(ulong)) != 0; i++)
                servers.Add(new Server((ulong) Marshal.ReadInt64(list, i * sizeof(ulong))));

            Base.TS3Functions.freeMemory(list);
            return servers;
        }

        public bool GetSelfVariable(ClientProperty property)
        {
            // True only when the call succeeds and the value is exactly 1; 0, any other value, or
            // an error gives false.
            return Base.TS3Functions.getClientSelfVariableAsInt(Id, (UIntPtr) (uint) property, out int value) == (uint) Error.ERROR_ok && value == 1;
        }

        public void SetSelfVariable(ClientProperty property, string value)
        {
            Base.TS3Functions.setClientSelfVariableAsString(Id, (UIntPtr) (uint) property, value);
            // Changes set on the own client go to the host's server only with this flush, so the
            // two calls belong together.
            Base.TS3Functions.flushClientSelfUpdates(Id, null);
        }

        public void Set3DListener(Vector3 position, Vector3 forward, Vector3 up)
        {
            Base.TS3Functions.systemset3DListenerAttributes(Id, ref position, ref forward, ref up);
        }
    }
}
