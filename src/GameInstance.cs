using SaltyChat.Model;
using System;
using System.Collections.Concurrent;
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

        internal ulong ServerConnectionHandle { get; private set; }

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
        /// Registers the instance and connects it when the host already has a connection to its
        /// server; otherwise it connects on OnServerConnect.
        /// </summary>
        internal Error Initiate()
        {
            Base.AddGameInstance(this);

            Server server = Server.GetServers().FirstOrDefault(s => s.UniqueIdentifier is string uniqueIdentifier && uniqueIdentifier == ServerUniqueIdentifier);
            if (server == null)
                return Error.NotConnectedToServer;

            OnServerConnect(server);
            return Error.None;
        }

        internal void OnServerConnect(Server server)
        {
            ServerConnectionHandle = server.Id;
            server.SetSelfVariable(ClientProperty.CLIENT_NICKNAME, Name);

            _isMicrophoneMuted = server.GetSelfVariable(ClientProperty.CLIENT_INPUT_MUTED);
            _isMicrophoneEnabled = server.GetSelfVariable(ClientProperty.CLIENT_INPUT_HARDWARE);
            _isSoundMuted = server.GetSelfVariable(ClientProperty.CLIENT_OUTPUT_MUTED);
            _isSoundEnabled = server.GetSelfVariable(ClientProperty.CLIENT_OUTPUT_HARDWARE);

            Client localClient = server.LocalClient;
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

            double rotation = selfState.Rotation * Math.PI / 180;
            Vector3 forward = new Vector3((float) Math.Sin(rotation), (float) Math.Cos(rotation), 0);
            new Server(ServerConnectionHandle).Set3DListener(Base.Configuration.Is3dEnabled ? selfState.Position : Vector3.Zero, forward, Vector3.UnitZ);
        }

        internal void OnPlayerStateUpdate(PlayerState playerState)
        {
            _playerStates[playerState.Name] = playerState;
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
            if (name == null || !_playerStates.TryGetValue(name, out PlayerState playerState))
            {
                volume = 0;
                return;
            }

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

        private void SendInstanceState()
        {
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

        internal void OnEditPlaybackVoiceDataEvent(Client client, IntPtr samples, int sampleCount, int channels) { }
        internal void OnEditPostProcessVoiceDataEvent(Client client, IntPtr samples, int sampleCount, int channels, IntPtr channelSpeakerArray, IntPtr channelFillMask) { }
        internal void OnEditMixedPlaybackVoiceDataEvent(IntPtr samples, int sampleCount, int channels, IntPtr channelSpeakerArray, IntPtr channelFillMask) { }
        internal void OnEditCapturedVoiceDataEvent(IntPtr samples, int sampleCount, int channels, ref int edited) { }
        internal void OnPhoneCommunicationUpdate(PhoneCommunication phoneCommunication) { }
        internal void OnStopPhoneCommunication(PhoneCommunication phoneCommunication) { }
        internal void OnRadioTowerUpdate(RadioTower radioTower) { }
        internal void OnRadioCommunicationUpdate(RadioCommunication radioCommunication) { }
        internal void OnStopRadioCommunication(RadioCommunication radioCommunication) { }
        internal void OnAddRadioChannelMember(RadioChannelMember radioChannelMember) { }
        internal void OnUpdateRadioChannelMembers(RadioChannelMemberUpdate radioChannelMemberUpdate) { }
        internal void OnRemoveRadioChannelMember(RadioChannelMember radioChannelMember) { }
        internal void PlaySound(Sound sound) { }
        internal void StopSound(Sound sound) { }
    }
}
