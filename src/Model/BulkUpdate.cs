/*
 * Carries several other players' states and the own state in one command.
 */
namespace SaltyChat.Model
{
    public class BulkUpdate
    {
        public PlayerState[] PlayerStates { get; set; }

        public SelfState SelfState { get; set; }
    }
}
