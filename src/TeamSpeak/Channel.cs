/*
 * Pairs a channel ID with its server connection; constructing one makes no call to the host.
 */
namespace TeamSpeak
{
    public class Channel
    {
        public Server Server { get; }

        public ulong Id { get; }

        public Channel(Server server, ulong channelId)
        {
            Server = server;
            Id = channelId;
        }
    }
}
