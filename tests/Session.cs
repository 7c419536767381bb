/*
 * Test fixtures shared by every test class. Session loads the plugin into the test host with a
 * temporary config folder and quits it on dispose. Game is a WebSocket client on the plugin's
 * local port that queues each received JSON message for reads by predicate. A Session is built
 * before its Game so the plugin is already listening when the socket connects. Sync uses the
 * in-order Ping/Pong reply to know that earlier messages were handled.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SaltyChat.Model;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The plugin's state is static and every session listens on the same address.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The plugin loaded by the host stand-in, with a config folder of its own.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        internal readonly Host.Host Host;
        /// <summary>
        /// A new GUID folder under the temp path for each session, deleted again in Dispose.
        /// </summary>
        internal readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private bool _stopped;

        internal string ConfigFile => Path.Combine(ConfigFolder, "VoicePlugin.json");

        /// <summary>
        /// The default config only accepts the terms. The key name is used exactly as the plugin
        /// reads it.
        /// </summary>
        internal Session(string config = "{\"AccptedTerms300\": true}")
        {
            Directory.CreateDirectory(ConfigFolder);
            // Written before Start so the plugin reads this config when it starts.
            File.WriteAllText(ConfigFile, config);
            // Console output is discarded. Lines stay in Host.Log, which Logged searches.
            Host = new Host.Host(ConfigFolder) { Output = TextWriter.Null };
            Host.Start();
        }

        internal JObject Config => JObject.Parse(File.ReadAllText(ConfigFile));

        /// <summary>
        /// The host connected with Bob (2) and Carl (3) beside the own client, and a game initiated.
        /// </summary>
        internal Game Join()
        {
            // The own client connects, then Bob (2) and Carl (3) join. The game initiates with the
            // defaults (Alice, channel 2), and Sync ensures Initiate was handled before the caller
            // goes on.
            Host.Execute("connect");
            Host.Execute("join 2 Bob");
            Host.Execute("join 3 Carl");
            var game = new Game();
            game.Initiate();
            game.Sync();
            return game;
        }

        /// <summary>
        /// Polls the host log for up to 3 s for a line containing the text.
        /// </summary>
        internal bool Logged(string text) => Eventually(() => Host.Log.Any(line => line.Contains(text)));

        internal void Stop()
        {
            // The flag is set first so Dispose does not send "quit" again after a test stopped the
            // host itself.
            _stopped = true;
            Host.Execute("quit");
        }

        public void Dispose()
        {
            if (!_stopped)
                Stop();
            Directory.Delete(ConfigFolder, true);
        }

        /// <summary>
        /// Checks the condition every 20 ms and returns true as soon as it holds. It returns false
        /// once more than the given milliseconds have passed. A condition that already holds
        /// returns at once.
        /// </summary>
        internal static bool Eventually(Func<bool> condition, int milliseconds = 3000)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }

    /// <summary>
    /// A game connected to the plugin's WebSocket.
    /// </summary>
    internal sealed class Game : IDisposable
    {
        /// <summary>
        /// A fixed local address. This is why the assembly turns off parallel tests.
        /// </summary>
        private readonly WebSocketSharp.WebSocket _socket = new WebSocketSharp.WebSocket("ws://127.0.0.1:38088");
        /// <summary>
        /// OnMessage runs on the socket's thread, and the blocking collection lets the test thread
        /// wait for those messages.
        /// </summary>
        private readonly BlockingCollection<JObject> _received = new BlockingCollection<JObject>();
        /// <summary>
        /// Volatile because OnClose sets it on the socket's thread while tests read it.
        /// </summary>
        private volatile bool _closed;

        internal bool IsOpen => !_closed && _socket.ReadyState == WebSocketSharp.WebSocketState.Open;

        internal Game(string origin = null)
        {
            // Set before Connect so the origin goes into the handshake, which the origin tests
            // rely on.
            _socket.Origin = origin;
            _socket.OnMessage += (sender, e) => _received.Add(JObject.Parse(e.Data));
            _socket.OnClose += (sender, e) => _closed = true;
            _socket.Connect();
        }

        internal void Send(string message) => _socket.Send(message);

        /// <summary>
        /// The envelope names the command, the server id and the parameter. Newtonsoft writes the
        /// enum as a number, which is what Receive compares.
        /// </summary>
        internal void Send(Command command, object parameter = null, string server = global::Host.Host.ServerUniqueIdentifier)
        {
            Send(JsonConvert.SerializeObject(new { Command = command, ServerUniqueIdentifier = server, Parameter = parameter }));
        }

        /// <summary>
        /// The next message the predicate takes, skipping others; null after the timeout.
        /// </summary>
        internal JObject Receive(Func<JObject, bool> predicate, int milliseconds = 3000)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Each wait is the time left of the whole budget, so skipped messages never extend the
            // timeout. The value is clamped at zero so an overrun budget becomes a last
            // non-blocking check.
            while (_received.TryTake(out JObject message, Math.Max(0, milliseconds - (int) stopwatch.ElapsedMilliseconds)))
            {
                if (predicate(message))
                    return message;
            }
            return null;
        }

        /// <summary>
        /// The nullable casts let a message without Command simply fail to match.
        /// </summary>
        internal JObject Receive(Command command, int milliseconds = 3000) => Receive(m => (Command?) (int?) m["Command"] == command, milliseconds);

        internal void Initiate(string name = "Alice", ulong channelId = 2, string server = global::Host.Host.ServerUniqueIdentifier)
        {
            // The server id goes both into the envelope and into the Initiate parameter.
            Send(Command.Initiate, new { ServerUniqueIdentifier = server, Name = name, ChannelId = channelId, ChannelPassword = "" }, server);
        }

        internal JObject InstanceState(string server = global::Host.Host.ServerUniqueIdentifier, int milliseconds = 3000)
        {
            return (JObject) Receive(m => (int) m["Command"] == (int) Command.InstanceState && (string) m["ServerUniqueIdentifier"] == server, milliseconds)?["Parameter"];
        }

        /// <summary>
        /// Waits until the plugin has handled what was sent before: it answers a Ping in order.
        /// </summary>
        internal void Sync()
        {
            // Relies on the plugin answering a Ping only after all earlier messages, so a Pong
            // means they were handled.
            Send(Command.Ping);
            Assert.NotNull(Receive(Command.Pong));
        }

        internal bool WaitClosed() => Session.Eventually(() => !IsOpen);

        public void Dispose() => ((IDisposable) _socket).Dispose();
    }
}
