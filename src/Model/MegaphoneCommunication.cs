/*
 * A player using a megaphone, and the range that replaces that player's voice range.
 */
namespace SaltyChat.Model
{
    public class MegaphoneCommunication
    {
        public string Name { get; set; }

        public float Range { get; set; }
    }
}
