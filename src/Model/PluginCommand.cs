/*
 * One message exchanged over the WebSocket: a command, the server identifier that selects a game
 * instance, and an optional JSON object payload that ConvertParameter turns into a typed model
 * only when asked.
 */
using Newtonsoft.Json.Linq;

namespace SaltyChat.Model
{
    public class PluginCommand
    {
        public Command Command { get; set; }

        public string ServerUniqueIdentifier { get; set; }

        public JObject Parameter { get; set; }

        internal PluginCommand()
        {
        }

        internal PluginCommand(Command command, string serverUniqueIdentifier)
        {
            Command = command;
            ServerUniqueIdentifier = serverUniqueIdentifier;
        }

        internal PluginCommand(Command command, string serverUniqueIdentifier, object parameter)
        {
            Command = command;
            ServerUniqueIdentifier = serverUniqueIdentifier;
            Parameter = JObject.FromObject(parameter);
        }

        internal T ConvertParameter<T>()
        {
            // A missing payload yields default(T), so reference-type models come back as null.
            return Parameter == null ? default(T) : Parameter.ToObject<T>();
        }
    }
}
