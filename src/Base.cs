/*
 * Holds the plugin-wide state that the host callbacks and the game instances share. OnPluginStart
 * loads the JSON configuration from the host's config folder and writes it back at once. It then
 * either starts the WebSocket and the ping timer or, while the terms are not accepted, opens the
 * terms window. Game instances register through AddGameInstance and are found by server identifier
 * or by connection handle, and every access to that list locks it. The timer drops instances whose
 * last pong is older than the configured timeout and pings the rest; OnPluginStop tears down what
 * StartUp built and saves the configuration.
 */
using Newtonsoft.Json;
using SaltyChat.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace SaltyChat
{
    /// <summary>
    /// The plugin's state: configuration, WebSocket, game instances and the menu windows.
    /// </summary>
    internal static class Base
    {
        /// <summary>
        /// Starts out as the defaults, so code that reads it before OnPluginStart, such as Logger's
        /// level check, still finds a value.
        /// </summary>
        internal static Configuration Configuration { get; private set; } = new Configuration();

        /// <summary>
        /// Null until StartUp and again after OnPluginStop; the game instances broadcast through
        /// it.
        /// </summary>
        internal static WebSocket WebSocket { get; private set; }

        /// <summary>
        /// The configuration file in the host's config folder.
        /// </summary>
        internal static string ConfigFilepath
        {
            get
            {
                // The host writes the folder as a NUL-ended UTF-8 string into this 1024-byte
                // buffer, which the finally block frees even when the call or the conversion
                // throws.
                IntPtr path = Marshal.AllocHGlobal(1024);
                try
                {
                    TeamSpeak.Base.TS3Functions.getConfigPath(path, (UIntPtr) 1024);
                    return Path.Combine(TeamSpeak.Base.MarshalNativeUtf8ToManagedString(path), "VoicePlugin.json");
                }
                finally
                {
                    Marshal.FreeHGlobal(path);
                }
            }
        }

        internal static GameInstance[] GameInstances
        {
            get
            {
                // Hands out a copy, so callers such as PingInstances can loop over it while other
                // threads add or remove instances.
                lock (_gameInstances)
                    return _gameInstances.ToArray();
            }
        }

        /// <summary>
        /// Shared by the timer thread and the host callbacks, and guarded by locking the list
        /// itself.
        /// </summary>
        private static readonly List<GameInstance> _gameInstances = new List<GameInstance>();
        private static Timer _instanceTimer;

        internal static int OnPluginStart()
        {
            string configFilepath = ConfigFilepath;
            // A missing file and a JSON null literal both give the defaults; malformed JSON makes
            // the deserializer throw out of OnPluginStart.
            Configuration = File.Exists(configFilepath) ? JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(configFilepath)) ?? new Configuration() : new Configuration();
            Configuration.ValidateExpertMode();
            // Writes the loaded and validated settings straight back, so the file exists in
            // indented form afterwards.
            SaveConfiguration();

            // Until the terms are accepted, no socket or timer is started here.
            if (Configuration.AccptedTerms300)
                StartUp();
            else
                OpenMenuWindow(MenuWindow.TermsOfUse);

            return 0;
        }

        /// <summary>
        /// Starts the WebSocket and the timer that pings each game instance once a second.
        /// </summary>
        internal static void StartUp()
        {
            WebSocket = new WebSocket();
            WebSocket.Start();
            // The first tick comes after one second, and the callback runs on a thread-pool
            // thread, which is why the instance list is locked.
            _instanceTimer = new Timer(PingInstances, null, 1000, 1000);
        }

        internal static void OnPluginStop()
        {
            // Both are disposed and set to null, so a later StartUp builds fresh ones.
            _instanceTimer?.Dispose();
            _instanceTimer = null;
            WebSocket?.Stop();
            WebSocket = null;

            // Instances are forgotten, so a game has to Initiate again before it is pinged or
            // found.
            lock (_gameInstances)
                _gameInstances.Clear();

            SaveConfiguration();
        }

        internal static void SaveConfiguration()
        {
            File.WriteAllText(ConfigFilepath, JsonConvert.SerializeObject(Configuration, Formatting.Indented));
        }

        /// <summary>
        /// Back to the defaults, keeping the acceptance of the terms.
        /// </summary>
        internal static void ResetConfiguration()
        {
            // A new object replaces the old one, so a reader that still holds the old reference
            // keeps the old values.
            Configuration = new Configuration { AccptedTerms300 = Configuration.AccptedTerms300 };
            SaveConfiguration();
        }

        internal static bool TryGetGameInstance(string serverUniqueIdentifier, out GameInstance gameInstance)
        {
            // AddGameInstance keeps one instance per identifier, so this lookup has at most one
            // candidate.
            return TryGetGameInstance(i => i.ServerUniqueIdentifier == serverUniqueIdentifier, out gameInstance);
        }

        internal static bool TryGetGameInstance(ulong serverConnectionHandlerId, out GameInstance gameInstance)
        {
            // Instances that are not connected all have handle 0, so a lookup for 0 returns the
            // first of them.
            return TryGetGameInstance(i => i.ServerConnectionHandle == serverConnectionHandlerId, out gameInstance);
        }

        private static bool TryGetGameInstance(Func<GameInstance, bool> predicate, out GameInstance gameInstance)
        {
            lock (_gameInstances)
                gameInstance = _gameInstances.FirstOrDefault(predicate);

            return gameInstance != null;
        }

        /// <summary>
        /// Registers the instance in place of one for the same server.
        /// </summary>
        internal static void AddGameInstance(GameInstance gameInstance)
        {
            lock (_gameInstances)
            {
                // Replacing instead of adding keeps one instance per ServerUniqueIdentifier, so a
                // game that initiates again for the same server discards the older instance and
                // its state.
                _gameInstances.RemoveAll(i => i.ServerUniqueIdentifier == gameInstance.ServerUniqueIdentifier);
                _gameInstances.Add(gameInstance);
            }
        }

        private static void PingInstances(object state)
        {
            foreach (GameInstance gameInstance in GameInstances)
            {
                // LastPong starts at creation, which gives a new instance one full timeout before
                // its first pong. Example: with a timeout of 10, a pong 11 seconds ago gives 11 >
                // 10 and the instance is dropped, while exactly 10 seconds keeps it.
                if ((DateTime.Now - gameInstance.LastPong).TotalSeconds > Configuration.InstanceTimeout)
                {
                    Logger.LogWarning($"No pong from the game of server {gameInstance.ServerUniqueIdentifier}, instance dropped", LogChannel.Base);

                    // Locks again because the loop walks the copy from GameInstances, not the list
                    // itself.
                    lock (_gameInstances)
                        _gameInstances.Remove(gameInstance);
                }
                else
                {
                    // One broadcast per live instance, tagged with that instance's server
                    // identifier.
                    WebSocket.Broadcast(new PluginCommand(Command.Ping, gameInstance.ServerUniqueIdentifier));
                }
            }
        }

        /// <summary>
        /// Shows the window on its own STA thread. Window types stay in ShowWindow, so that a
        /// runtime without WPF fails there, is logged, and leaves the host running.
        /// </summary>
        internal static void OpenMenuWindow(MenuWindow menuWindow)
        {
            // Each call makes its own thread, so several windows can be open at once, and as a
            // background thread it does not keep the process alive.
            Thread thread = new Thread(() =>
            {
                try
                {
                    ShowWindow(menuWindow);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Could not open window {menuWindow}: {ex.Message}", LogChannel.Base);
                }
            });

            // WPF windows need an STA thread, and the apartment state has to be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        private static void ShowWindow(MenuWindow menuWindow)
        {
            switch (menuWindow)
            {
                case MenuWindow.Settings:
                    // ShowDialog blocks this thread until the window closes, and the settings are
                    // saved after it whatever happened in the window.
                    new SettingsWindow().ShowDialog();
                    SaveConfiguration();
                    break;
                case MenuWindow.Troubleshooting:
                    new TroubleshootingWindow().ShowDialog();
                    break;
                case MenuWindow.TermsOfUse:
                    new TermsWindow().ShowDialog();
                    break;
            }
        }
    }
}
