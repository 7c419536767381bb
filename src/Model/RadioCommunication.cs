/*
 * A player's radio transmission, and whether the game asks for a mic click.
 */
namespace SaltyChat.Model
{
    public class RadioCommunication
    {
        public string Name { get; set; }

        public bool PlayMicClick { get; set; }
    }
}
