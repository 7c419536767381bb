/*
 * Tests of how game positions reach the host and how loud other clients are. BulkUpdate,
 * SelfStateUpdate and PlayerStateUpdate set the listener and client positions on the host, and
 * volumes are read by calling the plugin's 3D rolloff callback directly. Clients 2 and 3 are Bob
 * and Carl from Session.Join. Only Bob ever gets a player state.
 */
using SaltyChat;
using SaltyChat.Model;
using System.Numerics;
using Xunit;
using HostStandIn = Host.Host;

namespace Tests
{
    public class ProximityTests
    {
        /// <summary>
        /// The position lies on the x axis only, so the distance between two points is the
        /// difference of their x values. For example, At(0) and At(5) are 5 apart.
        /// </summary>
        internal static object At(float x) => new { X = x, Y = 0, Z = 0 };

        /// <summary>
        /// Starts from volume 1 and returns whatever the callback writes back through ref. The
        /// distance argument passed is 0, so the result reflects the plugin's own positions, not
        /// the host's.
        /// </summary>
        internal static float Volume(ushort clientId)
        {
            float volume = 1;
            TeamSpeakCallback.OnCustom3dRolloffCalculationClient(HostStandIn.Handle, clientId, 0, ref volume);
            return volume;
        }

        [Fact]
        public void BulkUpdateMovesTheHostsListenerAndClients()
        {
            using (var session = new Session())
            using (var game = session.Join())
            {
                game.Send(Command.BulkUpdate, new
                {
                    PlayerStates = new[] { new { Name = "Bob", Position = new { X = 4, Y = 5, Z = 6 }, VoiceRange = 10 } },
                    SelfState = new { Position = new { X = 1, Y = 2, Z = 3 }, Rotation = 90 },
                });
                game.Sync();

                Assert.Equal(new Vector3(1, 2, 3), session.Host.ListenerPosition);
                // A rotation of 90 turns the listener's forward vector to +X. The check allows 3
                // decimals of rounding.
                Assert.Equal(1, session.Host.ListenerForward.X, 3);
                Assert.Equal(0, session.Host.ListenerForward.Y, 3);
                Assert.Equal(new Vector3(4, 5, 6), session.Host.Clients[2].Position);
            }
        }

        [Fact]
        public void WithoutThreeDTheHostGetsTheOriginAndVolumesStay()
        {
            using (var session = new Session("{\"AccptedTerms300\": true, \"Is3dEnabled\": false}"))
            using (var game = session.Join())
            {
                game.Send(Command.SelfStateUpdate, new { Position = At(1), Rotation = 0 });
                game.Send(Command.PlayerStateUpdate, new { Name = "Bob", Position = At(6), VoiceRange = 10 });
                game.Sync();

                // With Is3dEnabled false, the host's listener and clients stay at the origin.
                Assert.Equal(Vector3.Zero, session.Host.ListenerPosition);
                Assert.Equal(Vector3.Zero, session.Host.Clients[2].Position);
                // Volume is still computed from the game positions: At(1) to At(6) is 5 of range
                // 10, giving 0.5.
                Assert.Equal(0.5f, Volume(2), 3);
            }
        }

        [Fact]
        public void VolumeFallsWithDistanceAndIsZeroAtRangeOrWithoutState()
        {
            using (var session = new Session())
            using (var game = session.Join())
            {
                game.Send(Command.SelfStateUpdate, new { Position = At(0), Rotation = 0 });
                game.Send(Command.PlayerStateUpdate, new { Name = "Bob", Position = At(5), VoiceRange = 10 });
                game.Sync();
                // A distance of 5 in a voice range of 10 gives 0.5. Carl (3) has no player state,
                // so his volume is 0.
                Assert.Equal(0.5f, Volume(2), 3);
                Assert.Equal(0, Volume(3));

                game.Send(Command.PlayerStateUpdate, new { Name = "Bob", Position = At(10), VoiceRange = 10 });
                game.Sync();
                // A distance equal to the voice range silences Bob.
                Assert.Equal(0, Volume(2));

                game.Send(Command.PlayerStateUpdate, new { Name = "Bob", Position = At(5), VoiceRange = 10 });
                // The update is sent in range but is followed by RemovePlayer. Once the state is
                // gone, the volume falls back to 0.
                game.Send(Command.RemovePlayer, new { Name = "Bob" });
                game.Sync();
                Assert.Equal(0, Volume(2));
            }
        }

        [Fact]
        public void AMegaphoneRangeHoldsUntilItStops()
        {
            using (var session = new Session())
            using (var game = session.Join())
            {
                game.Send(Command.PlayerStateUpdate, new { Name = "Bob", Position = At(10), VoiceRange = 10 });
                // A megaphone range of 20 overrides Bob's voice range of 10 at distance 10, which
                // gives 0.5. After it stops, 10 of 10 gives 0 again.
                game.Send(Command.MegaphoneCommunicationUpdate, new { Name = "Bob", Range = 20 });
                game.Sync();
                Assert.Equal(0.5f, Volume(2), 3);

                game.Send(Command.StopMegaphoneCommunication, new { Name = "Bob" });
                game.Sync();
                Assert.Equal(0, Volume(2));
            }
        }
    }
}
