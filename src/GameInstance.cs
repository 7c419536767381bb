using SaltyChat.Model;
using System;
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

        internal Error Initiate()
        {
            Base.AddGameInstance(this);
            return Error.None;
        }

        internal void OnServerConnect(Server server) { }
        internal void OnServerDisconnect() { }
        internal void OnChannelMove(Client client, Channel oldChannel, Channel newChannel) { }
        internal void OnClientVariableUpdate(ClientProperty property, string value) { }
        internal void OnTalkStatusChange(Client client, bool isTalking, bool isWhisper) { }
        internal void OnPing() { }
        internal void OnPong() { }
        internal void OnSelfStateUpdate(SelfState selfState) { }
        internal void OnPlayerStateUpdate(PlayerState playerState) { }
        internal void OnPlayerRemove(PlayerState playerState) { }
        internal void On3dRolloffCalculation(Client client, float distance, ref float volume) { }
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
        internal void OnMegaphoneCommunicationUpdate(MegaphoneCommunication megaphoneCommunication) { }
        internal void OnStopMegaphoneCommunication(MegaphoneCommunication megaphoneCommunication) { }
        internal void PlaySound(Sound sound) { }
        internal void StopSound(Sound sound) { }
    }
}
