// Stand-in for the Fleck library, which NuGet does not serve here: only the members the plugin's
// WebSocket calls, handing the work on to WebSocketSharp-netstandard.
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public class WebSocketServer : IDisposable
    {
        public string Location { get; }

        private readonly WebSocketSharp.Server.WebSocketServer _server;

        public WebSocketServer(string location)
        {
            Location = location;
            _server = new WebSocketSharp.Server.WebSocketServer(location);
        }

        /// <summary>
        /// Listens; config is called with each new connection before its OnOpen.
        /// </summary>
        public void Start(Action<IWebSocketConnection> config)
        {
            // Only the root path is served here, whereas Fleck accepts a connection on any path.
            _server.AddWebSocketService("/", () =>
            {
                Connection connection = new Connection();
                config(connection);
                return connection.Behavior;
            });
            _server.Start();
            FleckLog.Info("Server started at " + Location);
        }

        public void Dispose()
        {
            _server.Stop();
        }

        private class Connection : IWebSocketConnection, IWebSocketConnectionInfo
        {
            public Action OnOpen { get; set; } = () => { };

            public Action OnClose { get; set; } = () => { };

            public Action<string> OnMessage { get; set; } = message => { };

            public Action<byte[]> OnPing { get; set; } = ping => { };

            public IWebSocketConnectionInfo ConnectionInfo => this;

            public bool IsAvailable => Behavior.State == WebSocketState.Open;

            public Guid Id { get; } = Guid.NewGuid();

            // Read when the connection opens: the socket is gone by OnClose.
            public string ClientIpAddress { get; internal set; }

            public int ClientPort { get; internal set; }

            public string Origin { get; internal set; }

            internal readonly ConnectionBehavior Behavior;

            internal Connection()
            {
                Behavior = new ConnectionBehavior(this);
            }

            public void Send(string message) => Behavior.SendText(message);

            /// <summary>
            /// WebSocketSharp answers each ping itself before it is handed on, so nothing is left to send.
            /// </summary>
            public void SendPong(byte[] message)
            {
            }

            public void Close() => Behavior.Context.WebSocket.Close();
        }

        private class ConnectionBehavior : WebSocketBehavior
        {
            private readonly Connection _connection;

            internal ConnectionBehavior(Connection connection)
            {
                _connection = connection;
                EmitOnPing = true;
            }

            internal void SendText(string message) => Send(message);

            protected override void OnOpen()
            {
                _connection.ClientIpAddress = Context.UserEndPoint.Address.ToString();
                _connection.ClientPort = Context.UserEndPoint.Port;
                _connection.Origin = Context.Origin;
                _connection.OnOpen();
            }

            protected override void OnClose(CloseEventArgs e) => _connection.OnClose();

            /// <summary>
            /// Errors are only logged here; Fleck's connections also offer an OnError callback,
            /// which this interface lacks.
            /// </summary>
            protected override void OnError(ErrorEventArgs e) => FleckLog.Error("Socket error: " + e.Message, e.Exception);

            protected override void OnMessage(MessageEventArgs e)
            {
                if (e.IsPing)
                    _connection.OnPing(e.RawData);
                else if (e.IsText)
                    _connection.OnMessage(e.Data);
            }
        }
    }
}
