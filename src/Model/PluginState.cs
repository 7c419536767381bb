/*
 * Holds a plugin version string and a game instance count.
 */
namespace SaltyChat.Model
{
    public class PluginState
    {
        public string Version = "3.1.2";

        /// <summary>
        /// Set once when constructed and not updated if GameInstances changes later.
        /// </summary>
        public int ActiveInstances = Base.GameInstances.Length;
    }
}
