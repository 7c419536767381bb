/*
 * Names a player that the own player hears as a phone partner.
 */
namespace SaltyChat.Model
{
    public class PhoneCommunication
    {
        public string Name { get; set; }
    }
}
