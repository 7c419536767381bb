/*
 * Keeps one game's session on one server: the own player's and other players' game positions, and
 * who is being heard by phone, radio or megaphone, all filled in from game commands. Host
 * callbacks read that state. Rolloff turns game distances into proximity volume, the playback and
 * post-process hooks filter and place phone and radio voices, and the capture hook boosts the own
 * voice on a megaphone. Connection, channel and mic or sound changes go back to the game through
 * SendInstanceState. The per-player sets are concurrent dictionaries keyed by nickname, written by
 * commands and read by the audio hooks.
 */
using SaltyChat.Model;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Numerics;
using TeamSpeak;
using Error = SaltyChat.Model.Error;

namespace SaltyChat
{
    /// <summary>
    /// A game's session on one server, made from Initiate's parameter.
    /// </summary>
    public class GameInstance
    {
        public string ServerUniqueIdentifier { get; set; }

        public string Name { get; set; }

        public ulong ChannelId { get; set; }

        public string ChannelPassword { get; set; }

        /// <summary>
        /// Stays 0 while not connected; SendInstanceState derives IsConnectedToServer from it, and
        /// Base looks instances up by it.
        /// </summary>
        internal ulong ServerConnectionHandle { get; private set; }

        /// <summary>
        /// Set at creation, so Base's ping timer allows one timeout period before the first pong is
        /// required.
        /// </summary>
        internal DateTime LastPong { get; private set; } = DateTime.Now;

        private bool _isReady;
        private bool _isMicrophoneMuted;
        private bool _isMicrophoneEnabled;
        private bool _isSoundMuted;
        private bool _isSoundEnabled;

        private SelfState _selfState;
        private readonly ConcurrentDictionary<string, PlayerState> _playerStates = new ConcurrentDictionary<string, PlayerState>();
        private readonly ConcurrentDictionary<string, float> _megaphoneRanges = new ConcurrentDictionary<string, float>();
        /// <summary>
        /// These bool-valued dictionaries serve as sets: only whether a key is present matters.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _phonePartners = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, bool> _radioSenders = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, bool> _primaryRadioMembers = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, bool> _secondaryRadioMembers = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Maps the game's sound handle to the host's wave handle, so StopSound can close what
        /// PlaySound opened.
        /// </summary>
        private readonly ConcurrentDictionary<string, ulong> _soundWaveHandles = new ConcurrentDictionary<string, ulong>();
        private RadioTower _radioTower;

        /// <summary>
        /// How the own player hears a client.
        /// </summary>
        private enum Voice
        {
            Proximity,
            Phone,
            PrimaryRadio,
            SecondaryRadio,
        }

        /// <summary>
        /// Registers the instance and connects it when the host already has a connection to its
        /// server; otherwise it connects on OnServerConnect.
        /// </summary>
        internal Error Initiate()
        {
            Base.AddGameInstance(this);

            // Only servers that report a string identifier are compared. Because the instance was
            // registered first, NotConnectedToServer still leaves it in Base's list and subject to
            // ping timeouts.
            Server server = Server.GetServers().FirstOrDefault(s => s.UniqueIdentifier is string uniqueIdentifier && uniqueIdentifier == ServerUniqueIdentifier);
            if (server == null)
                return Error.NotConnectedToServer;

            OnServerConnect(server);
            return Error.None;
        }

        internal void OnServerConnect(Server server)
        {
            // Set first so that every later call that uses ServerConnectionHandle targets this
            // server.
            ServerConnectionHandle = server.Id;
            // The nickname becomes the game's Name, because positions, rolloff and voice effects
            // all match host clients to players by nickname.
            server.SetSelfVariable(ClientProperty.CLIENT_NICKNAME, Name);

            _isMicrophoneMuted = server.GetSelfVariable(ClientProperty.CLIENT_INPUT_MUTED);
            _isMicrophoneEnabled = server.GetSelfVariable(ClientProperty.CLIENT_INPUT_HARDWARE);
            _isSoundMuted = server.GetSelfVariable(ClientProperty.CLIENT_OUTPUT_MUTED);
            _isSoundEnabled = server.GetSelfVariable(ClientProperty.CLIENT_OUTPUT_HARDWARE);

            Client localClient = server.LocalClient;
            // The move is only requested, not awaited, so _isReady reflects the channel before the
            // move; OnChannelMove sets it once the client arrives.
            TeamSpeak.Base.TS3Functions.requestClientMove(server.Id, localClient.Id, ChannelId, ChannelPassword ?? "", null);
            _isReady = localClient.Channel?.Id == ChannelId;

            SendInstanceState();
        }

        internal void OnServerDisconnect()
        {
            ServerConnectionHandle = 0;
            _isReady = false;
            SendInstanceState();
        }

        internal void OnChannelMove(Client client, Channel oldChannel, Channel newChannel)
        {
            // Only the own client's moves decide readiness.
            if (client.Id != client.Server.LocalClient?.Id)
                return;

            _isReady = newChannel.Id == ChannelId;
            SendInstanceState();
        }

        /// <summary>
        /// The own mic and sound flags; "1" is true.
        /// </summary>
        internal void OnClientVariableUpdate(ClientProperty property, string value)
        {
            // Other properties return before broadcasting, so only these four send an instance
            // state.
            switch (property)
            {
                case ClientProperty.CLIENT_INPUT_MUTED:
                    _isMicrophoneMuted = value == "1";
                    break;
                case ClientProperty.CLIENT_INPUT_HARDWARE:
                    _isMicrophoneEnabled = value == "1";
                    break;
                case ClientProperty.CLIENT_OUTPUT_MUTED:
                    _isSoundMuted = value == "1";
                    break;
                case ClientProperty.CLIENT_OUTPUT_HARDWARE:
                    _isSoundEnabled = value == "1";
                    break;
                default:
                    return;
            }

            SendInstanceState();
        }

        internal void OnTalkStatusChange(Client client, bool isTalking, bool isWhisper)
        {
            // Every client's talk change is broadcast, whispers included, with the client's
            // nickname as the name.
            Base.WebSocket.Broadcast(new PluginCommand(Command.TalkStateChange, ServerUniqueIdentifier, new TalkState { Name = client.Name, IsTalking = isTalking }));
        }

        internal void OnPing()
        {
            Base.WebSocket.Broadcast(new PluginCommand(Command.Pong, ServerUniqueIdentifier));
        }

        internal void OnPong()
        {
            LastPong = DateTime.Now;
        }

        /// <summary>
        /// The host's listener gets the own position, facing the compass heading Rotation, with Z up.
        /// </summary>
        internal void OnSelfStateUpdate(SelfState selfState)
        {
            _selfState = selfState;

            // Example: Rotation 90 gives π/2 and forward (1, 0, 0), facing +X, while Rotation 0
            // gives (0, 1, 0), facing +Y.
            double rotation = selfState.Rotation * Math.PI / 180;
            Vector3 forward = new Vector3((float) Math.Sin(rotation), (float) Math.Cos(rotation), 0);
            // With 3D off, both the listener and every client placed by OnPlayerStateUpdate sit at
            // the origin.
            new Server(ServerConnectionHandle).Set3DListener(Base.Configuration.Is3dEnabled ? selfState.Position : Vector3.Zero, forward, Vector3.UnitZ);
        }

        internal void OnPlayerStateUpdate(PlayerState playerState)
        {
            // Stored even when no host client has that nickname, because rolloff reads the game
            // position from here.
            _playerStates[playerState.Name] = playerState;
            // A player with no matching host client only updates the dictionary.
            new Server(ServerConnectionHandle).Clients.FirstOrDefault(c => c.Name == playerState.Name)?.SetPosition(Base.Configuration.Is3dEnabled ? playerState.Position : Vector3.Zero);
        }

        internal void OnPlayerRemove(PlayerState playerState)
        {
            _playerStates.TryRemove(playerState.Name, out _);
        }

        /// <summary>
        /// 1 - distance / range from the game positions, where range is the player's megaphone range
        /// while it uses one, else its voice range; 0 at or past range and for a client with no state.
        /// </summary>
        internal void On3dRolloffCalculation(Client client, float distance, ref float volume)
        {
            string name = client.Name;
            // Phone and radio voices play at full volume; the distance the host passes in is never
            // used, only the game positions are.
            if (VoiceOf(name) != Voice.Proximity)
            {
                volume = 1;
                return;
            }

            if (name == null || !_playerStates.TryGetValue(name, out PlayerState playerState))
            {
                volume = 0;
                return;
            }

            // Example: range 10 and game distance 4 give 1 - 4/10 = 0.6, and a distance of 10 or
            // more gives 0. A range of 0 always takes the first branch, so nothing is divided by
            // zero. A missing own state counts as the origin.
            float range = _megaphoneRanges.TryGetValue(name, out float megaphoneRange) ? megaphoneRange : playerState.VoiceRange;
            float gameDistance = Vector3.Distance(playerState.Position, _selfState?.Position ?? Vector3.Zero);
            volume = gameDistance >= range ? 0 : 1 - gameDistance / range;
        }

        internal void OnMegaphoneCommunicationUpdate(MegaphoneCommunication megaphoneCommunication)
        {
            _megaphoneRanges[megaphoneCommunication.Name] = megaphoneCommunication.Range;
        }

        internal void OnStopMegaphoneCommunication(MegaphoneCommunication megaphoneCommunication)
        {
            _megaphoneRanges.TryRemove(megaphoneCommunication.Name, out _);
        }

        internal unsafe void OnEditPlaybackVoiceDataEvent(Client client, IntPtr samples, int sampleCount, int channels)
        {
            // Proximity voices pass unchanged. Radio uses gain 4 clipped at ±8000, so a sample of
            // 1500 becomes 6000 and one of 3000 becomes 8000.
            switch (VoiceOf(client.Name))
            {
                case Voice.Phone:
                    ApplyPhoneEffect((short*) samples, sampleCount, channels);
                    break;
                case Voice.PrimaryRadio:
                case Voice.SecondaryRadio:
                    Amplify((short*) samples, sampleCount * channels, 4, 8000);
                    break;
            }
        }

        /// <summary>
        /// Places a phone partner by PhoneOffset and a radio sender by its channel's offset.
        /// </summary>
        internal unsafe void OnEditPostProcessVoiceDataEvent(Client client, IntPtr samples, int sampleCount, int channels, IntPtr channelSpeakerArray, IntPtr channelFillMask)
        {
            Voice voice = VoiceOf(client.Name);
            if (voice == Voice.Proximity)
                return;

            // Any voice that is not Phone or PrimaryRadio here is SecondaryRadio.
            StereoMode stereoMode = voice == Voice.Phone ? Base.Configuration.PhoneOffset : voice == Voice.PrimaryRadio ? Base.Configuration.RadioOffset : Base.Configuration.SecondaryRadioOffset;
            Place(stereoMode, (short*) samples, sampleCount, channels, (uint*) channelSpeakerArray, (uint*) channelFillMask);
        }

        /// <summary>
        /// Nothing in the protocol edits the whole mix, so it is left as it is.
        /// </summary>
        internal void OnEditMixedPlaybackVoiceDataEvent(IntPtr samples, int sampleCount, int channels, IntPtr channelSpeakerArray, IntPtr channelFillMask)
        {
        }

        /// <summary>
        /// While the own player holds the megaphone, the own voice is made louder and saturated.
        /// </summary>
        internal unsafe void OnEditCapturedVoiceDataEvent(IntPtr samples, int sampleCount, int channels, ref int edited)
        {
            // Name is the own nickname, so this checks whether the own player is in the megaphone
            // set. With gain 2, 20000 becomes 32767 and -20000 becomes -32767.
            if (Name == null || !_megaphoneRanges.ContainsKey(Name))
                return;

            Amplify((short*) samples, sampleCount * channels, 2, short.MaxValue);
            // Sets the lowest bit of edited to report the changed buffer back to the host.
            edited |= 1;
        }

        internal void OnPhoneCommunicationUpdate(PhoneCommunication phoneCommunication)
        {
            _phonePartners[phoneCommunication.Name] = true;
        }

        internal void OnStopPhoneCommunication(PhoneCommunication phoneCommunication)
        {
            _phonePartners.TryRemove(phoneCommunication.Name, out _);
        }

        internal void OnRadioTowerUpdate(RadioTower radioTower)
        {
            _radioTower = radioTower;
        }

        internal void OnRadioCommunicationUpdate(RadioCommunication radioCommunication)
        {
            // The own player's transmissions are not added as a sender, but the click still plays
            // for them.
            if (radioCommunication.Name != Name)
                _radioSenders[radioCommunication.Name] = true;

            PlayMicClick("mic_click_on.wav", radioCommunication.PlayMicClick);
        }

        internal void OnStopRadioCommunication(RadioCommunication radioCommunication)
        {
            _radioSenders.TryRemove(radioCommunication.Name, out _);
            PlayMicClick("mic_click_off.wav", radioCommunication.PlayMicClick);
        }

        internal void OnAddRadioChannelMember(RadioChannelMember radioChannelMember)
        {
            RadioMembers(radioChannelMember.IsPrimaryChannel)[radioChannelMember.Name] = true;
        }

        internal void OnUpdateRadioChannelMembers(RadioChannelMemberUpdate radioChannelMemberUpdate)
        {
            ConcurrentDictionary<string, bool> members = RadioMembers(radioChannelMemberUpdate.IsPrimaryChannel);
            // Replaces that channel's whole member set: cleared first, then refilled from Names.
            members.Clear();

            foreach (string name in radioChannelMemberUpdate.Names)
                members[name] = true;
        }

        internal void OnRemoveRadioChannelMember(RadioChannelMember radioChannelMember)
        {
            RadioMembers(radioChannelMember.IsPrimaryChannel).TryRemove(radioChannelMember.Name, out _);
        }

        internal void PlaySound(Sound sound)
        {
            // A handle is stored only when the host reports that the wave started.
            if (PlayWave(sound.Filename, sound.IsLoop, out ulong waveHandle))
                _soundWaveHandles[sound.Handle] = waveHandle;
        }

        internal void StopSound(Sound sound)
        {
            // An unknown handle does nothing; a known one is removed and then closed on the
            // current connection.
            if (_soundWaveHandles.TryRemove(sound.Handle, out ulong waveHandle))
                TeamSpeak.Base.TS3Functions.closeWaveFileHandle(ServerConnectionHandle, waveHandle);
        }

        private ConcurrentDictionary<string, bool> RadioMembers(bool isPrimaryChannel) => isPrimaryChannel ? _primaryRadioMembers : _secondaryRadioMembers;

        /// <summary>
        /// A phone partner, or a radio sender on one of the own radio channels while the own player
        /// is within range of a tower (or no towers are known); else proximity.
        /// </summary>
        private Voice VoiceOf(string name)
        {
            if (name == null)
                return Voice.Proximity;

            // Phone comes before radio, so a player who is both is heard as a phone partner.
            if (_phonePartners.ContainsKey(name))
                return Voice.Phone;

            RadioTower radioTower = _radioTower;
            Vector3 position = _selfState?.Position ?? Vector3.Zero;
            // Example: towers 500 and 1200 away with Range 1000 keep the radio, because one tower
            // is in reach; with Range 400 neither is, and the sender falls back to proximity. A
            // null or empty tower list sets no limit.
            if (!_radioSenders.ContainsKey(name) || radioTower?.Towers?.Length > 0 && !radioTower.Towers.Any(tower => Vector3.Distance(tower, position) <= radioTower.Range))
                return Voice.Proximity;

            if (_primaryRadioMembers.ContainsKey(name))
                return Voice.PrimaryRadio;

            // A sender in neither member set is heard by proximity.
            return _secondaryRadioMembers.ContainsKey(name) ? Voice.SecondaryRadio : Voice.Proximity;
        }

        private void PlayMicClick(string filename, bool playMicClick)
        {
            MicClickMode micClickMode = Base.Configuration.MicClickMode;
            // Always ignores the game's flag, ScriptDependent follows it, and Never plays nothing.
            if (micClickMode == MicClickMode.Always || micClickMode == MicClickMode.ScriptDependent && playMicClick)
                PlayWave(filename, false, out _);
        }

        /// <summary>
        /// The host plays sounds/filename beside the plugin.
        /// </summary>
        private bool PlayWave(string filename, bool loop, out ulong waveHandle)
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(GameInstance).Assembly.Location), "sounds", filename);
            // Returns whether the host reported ERROR_ok; waveHandle only means something in that
            // case.
            return TeamSpeak.Base.TS3Functions.playWaveFileHandle(ServerConnectionHandle, path, loop ? 1 : 0, out waveHandle) == (uint) TeamSpeak.Error.ERROR_ok;
        }

        /// <summary>
        /// A phone's band of about 300 to 3400 Hz at 48 kHz: a fast low-pass takes away the highs,
        /// and subtracting a slow one the lows.
        /// </summary>
        private static unsafe void ApplyPhoneEffect(short* samples, int sampleCount, int channels)
        {
            // Each channel keeps its own filter state; in the interleaved buffer channel c sits at
            // c, c+channels, and so on.
            for (int channel = 0; channel < channels; channel++)
            {
                float fast = 0, slow = 0;
                for (int i = channel; i < sampleCount * channels; i += channels)
                {
                    // fast is a one-pole low-pass with coefficient 0.36, and slow low-passes fast
                    // again with 0.04. Their difference keeps the band between the two. A constant
                    // 1000 drives both toward 1000, so the output decays toward 0.
                    fast += 0.36f * (samples[i] - fast);
                    slow += 0.04f * (fast - slow);
                    samples[i] = (short) Math.Max(short.MinValue, Math.Min(short.MaxValue, fast - slow));
                }
            }
        }

        private static unsafe void Amplify(short* samples, int count, float gain, float limit)
        {
            // Each sample is scaled, clamped to ±limit and then cast back to short.
            for (int i = 0; i < count; i++)
                samples[i] = (short) Math.Max(-limit, Math.Min(limit, samples[i] * gain));
        }

        /// <summary>
        /// LeftOnly and RightOnly put the mix of all channels into that front speaker alone.
        /// </summary>
        private static unsafe void Place(StereoMode stereoMode, short* samples, int sampleCount, int channels, uint* channelSpeakers, uint* channelFillMask)
        {
            if (stereoMode == StereoMode.Stereo)
                return;

            // Looks for the channel mapped to that front speaker; if there is none, the buffer
            // stays unchanged.
            uint speaker = (uint) (stereoMode == StereoMode.LeftOnly ? Speaker.SPEAKER_FRONT_LEFT : Speaker.SPEAKER_FRONT_RIGHT);
            int target = 0;
            while (target < channels && channelSpeakers[target] != speaker)
                target++;

            if (target == channels)
                return;

            // Each frame's channels are summed into an int and zeroed, then their average goes to
            // the target. Example: a stereo frame (1000, 3000) becomes (2000, 0) when the target
            // is channel 0.
            for (short* frame = samples; frame < samples + sampleCount * channels; frame += channels)
            {
                int mix = 0;
                for (int channel = 0; channel < channels; channel++)
                {
                    mix += frame[channel];
                    frame[channel] = 0;
                }

                frame[target] = (short) (mix / channels);
            }

            *channelFillMask = 1u << target;
        }

        private void SendInstanceState()
        {
            // Sent on connect, disconnect, the own channel moves and mic or sound changes; a
            // non-zero handle counts as connected.
            Base.WebSocket.Broadcast(new PluginCommand(Command.InstanceState, ServerUniqueIdentifier, new InstanceState
            {
                IsConnectedToServer = ServerConnectionHandle != 0,
                IsReady = _isReady,
                IsMicrophoneMuted = _isMicrophoneMuted,
                IsMicrophoneEnabled = _isMicrophoneEnabled,
                IsSoundMuted = _isSoundMuted,
                IsSoundEnabled = _isSoundEnabled,
            }));
        }

    }
}
