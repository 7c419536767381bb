using Newtonsoft.Json.Linq;
using SaltyChat.Model;
using System.Threading;
using Xunit;
using HostStandIn = Host.Host;

namespace Tests
{
    public class LifeCycleTests
    {
        internal static void Initiate(Game game, string name = "Alice", ulong channelId = 2, string server = HostStandIn.ServerUniqueIdentifier)
        {
            game.Send(Command.Initiate, new { ServerUniqueIdentifier = server, Name = name, ChannelId = channelId, ChannelPassword = "" }, server);
        }

        internal static JObject InstanceState(Game game, string server = HostStandIn.ServerUniqueIdentifier, int milliseconds = 3000)
        {
            return (JObject) game.Receive(m => (int) m["Command"] == (int) Command.InstanceState && (string) m["ServerUniqueIdentifier"] == server, milliseconds)?["Parameter"];
        }

        [Fact]
        public void InitiateBeforeTheHostConnectsIsRefusedThenConnectsWithTheServer()
        {
            using (var session = new Session())
            using (var game = new Game())
            {
                Initiate(game);
                Assert.Equal((int) Error.NotConnectedToServer, (int) game.Receive(m => m["Error"] != null)["Error"]);

                session.Host.Execute("connect");

                JObject state = InstanceState(game);
                Assert.True((bool) state["IsConnectedToServer"]);
                Assert.True((bool) state["IsMicrophoneEnabled"]);
                Assert.Equal("Alice", session.Host.Clients[HostStandIn.LocalClientId].Nickname);
                Assert.Equal(2UL, session.Host.Clients[HostStandIn.LocalClientId].ChannelId);
                Assert.True((bool) InstanceState(game)["IsReady"]);
            }
        }

        [Fact]
        public void InitiateWhileConnectedConnectsAtOnceAndANewOneReplacesIt()
        {
            using (var session = new Session())
            using (var game = new Game())
            {
                session.Host.Execute("connect");
                Initiate(game, "Alice");
                Initiate(game, "Bob", 3);
                game.Sync();
                Assert.Equal("Bob", session.Host.Clients[HostStandIn.LocalClientId].Nickname);

                session.Host.Execute("flag input_muted 1");
                Assert.True((bool) InstanceState(game)["IsMicrophoneMuted"]);
                Assert.Null(InstanceState(game, HostStandIn.ServerUniqueIdentifier, 300));
            }
        }

        [Fact]
        public void InitiateWithoutAGameInstanceIsInvalidJson()
        {
            using (new Session())
            using (var game = new Game())
            {
                game.Send(Command.Initiate);
                Assert.Equal((int) Error.InvalidJson, (int) game.Receive(m => m["Error"] != null)["Error"]);
            }
        }

        [Fact]
        public void DisconnectMovesAndOwnFlagsSendTheInstanceState()
        {
            using (var session = new Session())
            using (var game = new Game())
            {
                session.Host.Execute("connect");
                Initiate(game);
                game.Sync();
                while (InstanceState(game, HostStandIn.ServerUniqueIdentifier, 300) != null)
                {
                }

                session.Host.Execute("move 1 1");
                Assert.False((bool) InstanceState(game)["IsReady"]);
                session.Host.Execute("move 1 2");
                Assert.True((bool) InstanceState(game)["IsReady"]);
                session.Host.Execute("flag output_hardware 0");
                Assert.False((bool) InstanceState(game)["IsSoundEnabled"]);
                session.Host.Execute("flag output_muted 1");
                Assert.True((bool) InstanceState(game)["IsSoundMuted"]);
                session.Host.Execute("disconnect");
                Assert.False((bool) InstanceState(game)["IsConnectedToServer"]);
            }
        }

        [Fact]
        public void InputHardwareTurnedOnIsZeroForTheInstancesOfOtherConnections()
        {
            using (var session = new Session())
            using (var game = new Game())
            {
                session.Host.Execute("connect");
                Initiate(game);
                Initiate(game, "Alice", 2, "other-server");
                game.Sync();

                session.Host.Execute("flag input_hardware 1");
                Assert.False((bool) InstanceState(game, "other-server")["IsMicrophoneEnabled"]);
            }
        }

        [Fact]
        public void TalkStatusReachesTheGameWithTheClientsName()
        {
            using (var session = new Session())
            using (var game = new Game())
            {
                session.Host.Execute("connect");
                session.Host.Execute("join 2 Bob");
                Initiate(game);
                game.Sync();

                session.Host.Execute("talk 2 1");
                JObject talking = game.Receive(Command.TalkStateChange);
                Assert.Equal("Bob", (string) talking["Parameter"]["Name"]);
                Assert.True((bool) talking["Parameter"]["IsTalking"]);

                session.Host.Execute("talk 2 2");
                Assert.False((bool) game.Receive(Command.TalkStateChange)["Parameter"]["IsTalking"]);
            }
        }

        [Fact]
        public void AnInstanceIsPingedAndDroppedOnceItsGameStopsAnswering()
        {
            using (var session = new Session("{\"AccptedTerms300\": true, \"InstanceTimeout\": 2}"))
            using (var game = new Game())
            {
                Initiate(game);
                for (int i = 0; i < 3; i++)
                {
                    Assert.NotNull(game.Receive(Command.Ping));
                    game.Send(Command.Pong);
                }

                game.Sync();
                Thread.Sleep(3500);

                game.Send(Command.Ping);
                Assert.Null(game.Receive(Command.Pong, 1000));
            }
        }
    }
}
