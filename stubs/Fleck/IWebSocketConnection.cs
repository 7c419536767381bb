// Stand-in for the Fleck library, which NuGet does not serve here: only the members the plugin's
// WebSocket calls, handing the work on to WebSocketSharp-netstandard.
using System;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }

        Action OnClose { get; set; }

        Action<string> OnMessage { get; set; }

        Action<byte[]> OnPing { get; set; }

        IWebSocketConnectionInfo ConnectionInfo { get; }

        bool IsAvailable { get; }

        void Send(string message);

        void SendPong(byte[] message);

        void Close();
    }

    public interface IWebSocketConnectionInfo
    {
        Guid Id { get; }

        string ClientIpAddress { get; }

        int ClientPort { get; }

        string Origin { get; }
    }
}
