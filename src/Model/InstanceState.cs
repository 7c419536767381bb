/*
 * The flags SendInstanceState reports to the game: connection, readiness in the target channel,
 * and the own mic and sound states.
 */
namespace SaltyChat.Model
{
    public class InstanceState
    {
        public bool IsConnectedToServer { get; set; }

        public bool IsReady { get; set; }

        public bool IsMicrophoneMuted { get; set; }

        public bool IsMicrophoneEnabled { get; set; }

        public bool IsSoundMuted { get; set; }

        public bool IsSoundEnabled { get; set; }
    }
}
