/*
 * Tower positions, and the reach within which the own player keeps radio.
 */
using System.Numerics;

namespace SaltyChat.Model
{
    public class RadioTower
    {
        public Vector3[] Towers { get; set; }

        public float Range { get; set; }
    }
}
