using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Numerics;

namespace TeamSpeak
{
    /// <summary>
    /// A client on a server connection, known by its client ID.
    /// </summary>
    public class Client
    {
        public Server Server { get; }

        public ushort Id { get; }

        public string Name => GetVariable(ClientProperty.CLIENT_NICKNAME);

        public Channel Channel => Base.TS3Functions.getChannelOfClient(Server.Id, Id, out ulong channelId) == (uint) Error.ERROR_ok ? new Channel(Server, channelId) : null;

        public Client(Server server, ushort clientId)
        {
            Server = server;
            Id = clientId;
        }

        public void SetPosition(Vector3 position)
        {
            Base.TS3Functions.channelset3DAttributes(Server.Id, Id, ref position);
        }

        /// <summary>
        /// CLIENT_META_DATA holds a JSON object shared with other plugins, so only the key is read.
        /// </summary>
        public string GetMetaData(string key)
        {
            return (string) ReadMetaData()[key];
        }

        /// <summary>
        /// Sets one key of the own client's metadata and keeps the keys of other plugins.
        /// </summary>
        public void SetMetaData(string key, string value)
        {
            JObject metaData = ReadMetaData();
            metaData[key] = value;
            Server.SetSelfVariable(ClientProperty.CLIENT_META_DATA, metaData.ToString(Formatting.None));
        }

        private JObject ReadMetaData()
        {
            try
            {
                return JObject.Parse(GetVariable(ClientProperty.CLIENT_META_DATA));
            }
            catch (Exception)
            {
                // Empty, or not the JSON object this plugin writes.
                return new JObject();
            }
        }

        private string GetVariable(ClientProperty property)
        {
            uint error = Base.TS3Functions.getClientVariableAsString(Server.Id, Id, (UIntPtr) (uint) property, out IntPtr result);
            return Base.TakeHostString(error, result);
        }
    }
}
