/*
 * A sound file from the sounds folder, a looping flag, and the handle that StopSound uses.
 */
namespace SaltyChat.Model
{
    public class Sound
    {
        public string Filename { get; set; }

        public bool IsLoop { get; set; }

        public string Handle { get; set; }
    }
}
