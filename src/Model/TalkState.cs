/*
 * A client's nickname, and whether it started or stopped talking.
 */
namespace SaltyChat.Model
{
    public class TalkState
    {
        public string Name { get; set; }

        public bool IsTalking { get; set; }
    }
}
