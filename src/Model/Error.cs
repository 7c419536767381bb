/*
 * Protocol result codes; Initiate returns None or NotConnectedToServer.
 */
namespace SaltyChat.Model
{
    public enum Error
    {
        None,
        InvalidJson,
        NotConnectedToServer,
    }
}
