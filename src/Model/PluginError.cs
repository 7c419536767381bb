/*
 * Wraps a protocol Error code in an object with a single property.
 */
namespace SaltyChat.Model
{
    public class PluginError
    {
        public Error Error { get; set; }

        public PluginError(Error error)
        {
            Error = error;
        }
    }
}
