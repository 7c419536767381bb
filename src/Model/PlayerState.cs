/*
 * Another player's game position and voice range, matched to a host client by nickname.
 */
using System.Numerics;

namespace SaltyChat.Model
{
    public class PlayerState
    {
        public string Name { get; set; }

        public Vector3 Position { get; set; }

        public float VoiceRange { get; set; }
    }
}
