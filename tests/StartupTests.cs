/*
 * Tests of plugin startup and shutdown, origin filtering, handling of unparsable messages, and the
 * TeamSpeak menu and info callbacks, which are called directly on TeamSpeakCallback. Results are
 * read back from the config file through Session.Config, from the host log through Session.Logged,
 * and from the Game socket's state.
 */
using SaltyChat;
using System.IO;
using TeamSpeak;
using Xunit;

namespace Tests
{
    public class StartupTests
    {
        [Fact]
        public void StartListensAndResetsANonExpertsLogLevel()
        {
            using (var session = new Session("{\"AccptedTerms300\": true, \"LogLevel\": \"Debug\"}"))
            using (var game = new Game())
            {
                Assert.True(game.IsOpen);
                // A Debug log level is rewritten to Info at start, as the saved config shows.
                Assert.Equal("Info", (string) session.Config["LogLevel"]);
            }
        }

        [Fact]
        public void WithoutAcceptedTermsNothingListensAndTheHostRuns()
        {
            // An empty config leaves the terms unaccepted. No socket opens, opening the terms
            // window fails in the log, and the config is saved with the flag false.
            using (var session = new Session("{}"))
            using (var game = new Game())
            {
                Assert.False(game.IsOpen);
                Assert.True(session.Logged("Could not open window TermsOfUse"));
                Assert.False((bool) session.Config["AccptedTerms300"]);
            }
        }

        [Fact]
        public void ShutdownClosesConnectionsAndSavesTheConfig()
        {
            using (var session = new Session())
            using (var game = new Game())
            {
                // The file is deleted before Stop, so finding it again afterwards shows the config
                // is written at shutdown.
                File.Delete(session.ConfigFile);
                session.Stop();

                Assert.True(game.WaitClosed());
                Assert.True(session.Logged("WebSocketOnClose: ID"));
                Assert.True((bool) session.Config["AccptedTerms300"]);
            }
        }

        [Fact]
        public void OnlyAnAllowedOriginOrNoneStaysConnected()
        {
            using (new Session())
            using (var noOrigin = new Game())
            using (var resource = new Game("http://resource"))
            using (var website = new Game("http://example.com"))
            {
                Assert.True(website.WaitClosed());
                Assert.True(noOrigin.IsOpen);
                Assert.True(resource.IsOpen);
            }
        }

        [Fact]
        public void UnparsableAndUnknownMessagesAreLoggedAndTheConnectionStays()
        {
            using (var session = new Session())
            using (var game = new Game())
            {
                // Three bad inputs: the JSON literal null, an unknown command number 99 and text
                // that is not JSON. Each must leave its own log line.
                game.Send("null");
                game.Send("{\"Command\": 99}");
                game.Send("no json");

                Assert.True(session.Logged("Could not parse message: null"));
                Assert.True(session.Logged("Non-executable message"));
                Assert.True(session.Logged("Message: no json"));
                // No log line may equal "WebSocketOnMessage: null".
                Assert.DoesNotContain("WebSocketOnMessage: null", session.Host.Log);
                Assert.True(game.IsOpen);
            }
        }

        [Fact]
        public unsafe void InitMenusMakesThreeItemsAndAClosingNull()
        {
            PluginMenuItem** menuItems;
            char* menuIcon;
            // The callback hands back a pointer array and an icon pointer through these out
            // arguments.
            TeamSpeakCallback.OnInitMenus(&menuItems, &menuIcon);

            string[] texts = { "Settings", "Troubleshooting", "Terms and Policies" };
            for (int i = 0; i < texts.Length; i++)
            {
                // The ids run 0, 1, 2 in the order of the texts.
                Assert.Equal(i, menuItems[i]->id);
                Assert.Equal(texts[i], TeamSpeak.Base.MarshalNativeUtf8ToManagedString((System.IntPtr) menuItems[i]->text));
                // Each item is released through the plugin's own free callback.
                TeamSpeakCallback.OnFreeMemory((System.IntPtr) menuItems[i]);
            }

            // Index 3 is the null that closes the array. It is read before the array itself is
            // freed last.
            Assert.True(menuItems[3] == null);
            TeamSpeakCallback.OnFreeMemory((System.IntPtr) menuItems);
        }

        [Fact]
        public void InfoDataShowsTheClientsMetadataTheChannelAndTheServer()
        {
            using (var session = new Session())
            {
                // Metadata is set before connecting so the test can show the plugin keeps existing
                // keys when it writes its own.
                session.Host.Clients[global::Host.Host.LocalClientId].MetaData = "{\"Other\":\"kept\"}";
                session.Host.Execute("join 2 Bob");
                session.Host.Execute("connect");

                // The own client with id 1 gets this fixed text.
                Assert.Equal("3.1.2", Info(PluginItemType.PLUGIN_CLIENT, 1));
                Assert.Contains("\"Other\":\"kept\"", session.Host.Clients[global::Host.Host.LocalClientId].MetaData);
                // For Bob (2), the "unset" start value is overwritten with null.
                Assert.Null(Info(PluginItemType.PLUGIN_CLIENT, 2));
                Assert.Equal("Channel ID: 7", Info(PluginItemType.PLUGIN_CHANNEL, 7));
                Assert.Equal("Server UID: stand-in-server", Info(PluginItemType.PLUGIN_SERVER, 0));
            }
        }

        private static string Info(PluginItemType type, ulong id)
        {
            // A start value that a callback writing nothing would leave in place, so it can be
            // told apart from an explicit null.
            string data = "unset";
            TeamSpeakCallback.OnInfoData(global::Host.Host.Handle, id, type, ref data);
            return data;
        }
    }
}
