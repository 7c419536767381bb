/*
 * The full member list that replaces one radio channel's members.
 */
namespace SaltyChat.Model
{
    public class RadioChannelMemberUpdate
    {
        public string[] Names { get; set; }

        public bool IsPrimaryChannel { get; set; }
    }
}
