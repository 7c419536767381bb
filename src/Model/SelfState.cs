using System.Numerics;

namespace SaltyChat.Model
{
    public class SelfState
    {
        public Vector3 Position { get; set; }

        /// <summary>
        /// Heading in degrees.
        /// </summary>
        public float Rotation { get; set; }
    }
}
