/*
 * Tests that drive the plugin through its game WebSocket and the test host's console commands.
 * They cover how a game instance is initiated, which InstanceState messages follow host events,
 * how talk status is relayed, and how an instance whose game stops answering is dropped. Each test
 * owns a Session, which is the plugin loaded with a fresh config folder, and a Game socket.
 * Replies are picked by predicate, so unrelated messages that arrive in between are consumed and
 * skipped.
 */
using Newtonsoft.Json.Linq;
using SaltyChat.Model;
using System.Threading;
using Xunit;
using HostStandIn = Host.Host;

namespace Tests
{
    public class LifeCycleTests
    {
        [Fact]
        public void InitiateBeforeTheHostConnectsIsRefusedThenConnectsWithTheServer()
        {
            using (var session = new Session())
            using (var game = new Game())
            {
                game.Initiate();
                // The host has not run "connect" yet, so Initiate is answered with an Error
                // message carrying NotConnectedToServer. The test then connects without sending a
                // second Initiate and expects the pending instance to go ahead.
                Assert.Equal((int) Error.NotConnectedToServer, (int) game.Receive(m => m["Error"] != null)["Error"]);

                session.Host.Execute("connect");

                // InstanceState waits up to 3 s for the next state message for the default server
                // and returns only its Parameter object.
                JObject state = game.InstanceState();
                Assert.True((bool) state["IsConnectedToServer"]);
                Assert.True((bool) state["IsMicrophoneEnabled"]);
                Assert.Equal("Alice", session.Host.Clients[HostStandIn.LocalClientId].Nickname);
                // Initiate defaults to the name Alice and channel 2, so connecting renames the own
                // client and moves it into channel 2.
                Assert.Equal(2UL, session.Host.Clients[HostStandIn.LocalClientId].ChannelId);
                // A further InstanceState message is read here and must report IsReady.
                Assert.True((bool) game.InstanceState()["IsReady"]);
            }
        }

        [Fact]
        public void InitiateWhileConnectedConnectsAtOnceAndANewOneReplacesIt()
        {
            using (var session = new Session())
            using (var game = new Game())
            {
                session.Host.Execute("connect");
                game.Initiate("Alice");
                // A second Initiate for the same server replaces the first one. Sync makes sure
                // both were handled before the nickname is read.
                game.Initiate("Bob", 3);
                game.Sync();
                Assert.Equal("Bob", session.Host.Clients[HostStandIn.LocalClientId].Nickname);

                session.Host.Execute("flag input_muted 1");
                Assert.True((bool) game.InstanceState()["IsMicrophoneMuted"]);
                // With a 300 ms wait, null means no second state followed the one produced by the
                // mute flag.
                Assert.Null(game.InstanceState(HostStandIn.ServerUniqueIdentifier, 300));
            }
        }

        [Fact]
        public void InitiateWithoutAGameInstanceIsInvalidJson()
        {
            using (new Session())
            using (var game = new Game())
            {
                // Send with no parameter serializes "Parameter": null, which the plugin reports as
                // InvalidJson.
                game.Send(Command.Initiate);
                Assert.Equal((int) Error.InvalidJson, (int) game.Receive(m => m["Error"] != null)["Error"]);
            }
        }

        [Fact]
        public void DisconnectMovesAndOwnFlagsSendTheInstanceState()
        {
            using (var session = new Session())
            using (var game = session.Join())
            {
                // Drains every InstanceState queued by Join and stops once none arrives within 300
                // ms, so each later read belongs to the host command just before it.
                while (game.InstanceState(HostStandIn.ServerUniqueIdentifier, 300) != null)
                {
                }

                session.Host.Execute("move 1 1");
                // Readiness follows the channel Join's Initiate asked for: channel 1 gives false
                // and moving back to channel 2 gives true.
                Assert.False((bool) game.InstanceState()["IsReady"]);
                session.Host.Execute("move 1 2");
                Assert.True((bool) game.InstanceState()["IsReady"]);
                session.Host.Execute("flag output_hardware 0");
                Assert.False((bool) game.InstanceState()["IsSoundEnabled"]);
                session.Host.Execute("flag output_muted 1");
                Assert.True((bool) game.InstanceState()["IsSoundMuted"]);
                session.Host.Execute("disconnect");
                Assert.False((bool) game.InstanceState()["IsConnectedToServer"]);
            }
        }

        [Fact]
        public void InputHardwareTurnedOnIsZeroForTheInstancesOfOtherConnections()
        {
            using (var session = new Session())
            using (var game = session.Join())
            {
                // A second instance on the same socket, for the server id "other-server".
                game.Initiate("Alice", 2, "other-server");
                game.Sync();

                session.Host.Execute("flag input_hardware 1");
                // The hardware flag is raised on the host's own connection, yet the other server's
                // instance gets a state with the microphone disabled.
                Assert.False((bool) game.InstanceState("other-server")["IsMicrophoneEnabled"]);
            }
        }

        [Fact]
        public void TalkStatusReachesTheGameWithTheClientsName()
        {
            using (var session = new Session())
            using (var game = session.Join())
            {

                // Client 2 is Bob from Join. "talk 2 1" starts his talk status, and the message
                // names him and sets IsTalking.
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
            // The config adds InstanceTimeout 2, so an instance that stops answering pings should
            // not live long.
            using (var session = new Session("{\"AccptedTerms300\": true, \"InstanceTimeout\": 2}"))
            using (var game = new Game())
            {
                game.Initiate();
                for (int i = 0; i < 3; i++)
                {
                    // Each Ping from the plugin is answered with a Pong, which keeps the instance
                    // alive for three rounds.
                    Assert.NotNull(game.Receive(Command.Ping));
                    game.Send(Command.Pong);
                }

                game.Sync();
                // 3.5 s pass without any Pong, long enough for the timeout of 2 to elapse.
                Thread.Sleep(3500);

                game.Send(Command.Ping);
                // After the drop the plugin no longer answers this socket's Ping within a second.
                Assert.Null(game.Receive(Command.Pong, 1000));
            }
        }
    }
}
