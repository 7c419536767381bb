/*
 * Tests of per-client voice processing and sound playback in the test host. Host.Voice runs a
 * buffer of samples with the given value through the plugin for one client and returns a tuple the
 * tests compare whole or by part. Host.Capture does the same for the own captured voice. Phone,
 * radio and megaphone states are set with game commands followed by Sync, and played sounds are
 * read from Host.Waves.
 */
using SaltyChat.Model;
using System.Linq;
using Xunit;

namespace Tests
{
    public class VoiceTests
    {
        [Fact]
        public void APhonePartnerIsLoudBandLimitedAndPlacedByPhoneOffset()
        {
            using (var session = new Session())
            using (var game = session.Join())
            {
                // Bob stands at 50, far outside his range of 10, so any volume can only come from
                // the phone call.
                game.Send(Command.PlayerStateUpdate, new { Name = "Bob", Position = ProximityTests.At(50), VoiceRange = 10 });
                game.Send(Command.PhoneCommunicationUpdate, new { Name = "Bob" });
                game.Sync();

                var call = session.Host.Voice(2, 10000);
                // The phone gives full volume despite the distance.
                Assert.Equal(1, call.Volume);
                // The 10000 input comes out between 1000 and 7000.
                Assert.InRange(call.Playback, 1000, 7000);
                // Left is 0, only the right channel carries the result, and the fill mask is 0b10.
                Assert.Equal((0, call.Playback, 0b10u), (call.Left, call.Right, call.FillMask));

                game.Send(Command.StopPhoneCommunication, new { Name = "Bob" });
                game.Sync();
                // After the call ends, the buffer passes unchanged at volume 0 with both channels
                // filled, since Bob is out of range again.
                Assert.Equal((0f, 10000, 10000, 10000, 10000, 0b11u), session.Host.Voice(2, 10000));
            }
        }

        [Fact]
        public void RadioSendersOfTheOwnChannelsAreHeardWithinTowerRange()
        {
            // The config places the secondary radio in stereo. Dave (4) joins but is never added
            // to a radio channel.
            using (var session = new Session("{\"AccptedTerms300\": true, \"SecondaryRadioOffset\": \"Stereo\"}"))
            using (var game = session.Join())
            {
                session.Host.Execute("join 4 Dave");
                game.Send(Command.AddRadioChannelMember, new { Name = "Bob", IsPrimaryChannel = true });
                game.Send(Command.UpdateRadioChannelMembers, new { Names = new[] { "Carl" }, IsPrimaryChannel = false });
                foreach (string name in new[] { "Bob", "Carl", "Dave" })
                    game.Send(Command.RadioCommunicationUpdate, new { Name = name, PlayMicClick = false });
                game.Sync();

                var primary = session.Host.Voice(2, 10000);
                // The primary sender Bob comes out at 8000, on the left channel only, with mask
                // 0b01.
                Assert.Equal((1f, 8000, 8000, 0, 0b01u), (primary.Volume, primary.Playback, primary.Left, primary.Right, primary.FillMask));
                var secondary = session.Host.Voice(3, 10000);
                // The secondary sender Carl is 8000 on both channels.
                Assert.Equal((1f, 8000, 8000, 0b11u), (secondary.Volume, secondary.Left, secondary.Right, secondary.FillMask));
                // Dave sends but belongs to no own channel, so his buffer stays unchanged at
                // volume 0.
                Assert.Equal((0f, 10000, 10000, 10000, 10000, 0b11u), session.Host.Voice(4, 10000));
                // With the default click mode, a click plays for all three senders even though
                // PlayMicClick is false.
                Assert.Equal(3, session.Host.Waves.Values.Count(wave => wave.EndsWith("mic_click_on.wav")));

                // Only a tower within Range of the own position keeps the radio audible. At(100)
                // alone silences Bob, and adding At(5) brings full volume back.
                game.Send(Command.RadioTowerUpdate, new { Towers = new[] { ProximityTests.At(100) }, Range = 10 });
                game.Sync();
                Assert.Equal(0, session.Host.Voice(2, 10000).Volume);
                game.Send(Command.RadioTowerUpdate, new { Towers = new[] { ProximityTests.At(100), ProximityTests.At(5) }, Range = 10 });
                game.Sync();
                Assert.Equal(1, session.Host.Voice(2, 10000).Volume);

                // Bob stops sending and Carl leaves the secondary channel, so both go silent and
                // an off click is played.
                game.Send(Command.StopRadioCommunication, new { Name = "Bob" });
                game.Send(Command.RemoveRadioChannelMember, new { Name = "Carl", IsPrimaryChannel = false });
                game.Sync();
                Assert.Equal(0, session.Host.Voice(2, 10000).Volume);
                Assert.Equal(0, session.Host.Voice(3, 10000).Volume);
                Assert.Contains(session.Host.Waves.Values, wave => wave.EndsWith("mic_click_off.wav"));
            }
        }

        [Fact]
        public void ScriptDependentMicClicksFollowTheCommunication()
        {
            using (var session = new Session("{\"AccptedTerms300\": true, \"MicClickMode\": \"ScriptDependent\"}"))
            using (var game = session.Join())
            {
                // In ScriptDependent mode, PlayMicClick false plays nothing.
                game.Send(Command.RadioCommunicationUpdate, new { Name = "Bob", PlayMicClick = false });
                game.Sync();
                Assert.Empty(session.Host.Waves);

                // Stopping with PlayMicClick true plays exactly one wave, the off click.
                game.Send(Command.StopRadioCommunication, new { Name = "Bob", PlayMicClick = true });
                game.Sync();
                Assert.EndsWith("mic_click_off.wav", session.Host.Waves.Values.Single());
            }
        }

        [Fact]
        public void TheOwnMegaphoneEditsTheCapturedVoice()
        {
            using (var session = new Session())
            using (var game = session.Join())
            {
                // Bob's megaphone leaves the own capture unchanged.
                game.Send(Command.MegaphoneCommunicationUpdate, new { Name = "Bob", Range = 30 });
                game.Sync();
                Assert.Equal((10000, 10000, 0), session.Host.Capture(10000));

                // The megaphone on the own name Alice raises the second value from 10000 to 20000
                // and sets the third to 1.
                game.Send(Command.MegaphoneCommunicationUpdate, new { Name = "Alice", Range = 30 });
                game.Sync();
                Assert.Equal((10000, 20000, 1), session.Host.Capture(10000));
            }
        }

        [Fact]
        public void ASoundIsPlayedLoopedAndClosedByItsHandle()
        {
            using (var session = new Session())
            using (var game = session.Join())
            {
                // The handle names the playing sound, whose entry ends with its path under sounds
                // and " looped".
                game.Send(Command.PlaySound, new { Filename = "mic_click_on.wav", IsLoop = true, Handle = "siren" });
                game.Sync();
                Assert.EndsWith("sounds/mic_click_on.wav looped", session.Host.Waves.Values.Single());

                // StopSound with the same handle removes the entry, leaving Waves empty.
                game.Send(Command.StopSound, new { Handle = "siren" });
                game.Sync();
                Assert.Empty(session.Host.Waves);
            }
        }
    }
}
