namespace SaltyChat.Model
{
    /// <summary>
    /// Game to plugin: Initiate to StopSound, in this order. Plugin to game: Ping, Pong,
    /// InstanceState, TalkStateChange.
    /// </summary>
    public enum Command
    {
        Initiate,
        Ping,
        Pong,
        SelfStateUpdate,
        PlayerStateUpdate,
        BulkUpdate,
        RemovePlayer,
        PhoneCommunicationUpdate,
        StopPhoneCommunication,
        RadioTowerUpdate,
        RadioCommunicationUpdate,
        StopRadioCommunication,
        AddRadioChannelMember,
        UpdateRadioChannelMembers,
        RemoveRadioChannelMember,
        MegaphoneCommunicationUpdate,
        StopMegaphoneCommunication,
        PlaySound,
        StopSound,
        InstanceState,
        TalkStateChange,
    }
}
