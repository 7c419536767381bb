/*
 * Adds or removes one player on the primary or secondary radio channel.
 */
namespace SaltyChat.Model
{
    public class RadioChannelMember
    {
        public string Name { get; set; }

        public bool IsPrimaryChannel { get; set; }
    }
}
