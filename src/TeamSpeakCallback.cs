/*
 * Adapts the host voice client's plugin callbacks to the rest of the plugin. It returns the
 * plugin's identity strings, stores the function table and plugin id handed in at load, and starts
 * or stops the plugin core. Server, client and audio callbacks find the matching game instance
 * through Base.TryGetGameInstance and forward wrapped Server, Client and Channel objects to it,
 * doing nothing when no instance matches. Permission callbacks are re-raised as static events.
 * Native strings and menu arrays are marshalled here, and FreeHGlobal releases memory the host
 * hands back.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using TeamSpeak;

namespace SaltyChat
{
    public static class TeamSpeakCallback
    {
        /// <summary>
        /// Raised once per permission entry reported in OnPermissionOverviewEvent, carrying only
        /// the permission id and value; sender is always null.
        /// </summary>
        internal static event EventHandler<PermissionOverviewEventArgs> PermissionOverview;
        /// <summary>
        /// Raised with null sender and null args when the host signals that the overview has been
        /// fully delivered.
        /// </summary>
        internal static event EventHandler PermissionOverviewFinished;
        /// <summary>
        /// Raised from OnServerPermissionErrorEvent with the decoded message, error code, return
        /// code and failed permission id.
        /// </summary>
        internal static event EventHandler<PermissionErrorEventArgs> PermissionError;

        public static string OnName()
        {
            return "Salty Chat";
        }

        public static string OnVersion()
        {
            return "3.1.2";
        }

        public static int OnApiVersion()
        {
            return 26;
        }

        /// <summary>
        /// Returns a native UTF-8 pointer rather than a managed string, unlike the other identity
        /// callbacks.
        /// </summary>
        public static IntPtr OnAuthor()
        {
            return TeamSpeak.Base.AllocConvertManagedStringToNativeUtf8("Example Plugin Studio");
        }

        public static string OnDescription()
        {
            return "WebSocket based in-game voice control";
        }

        public static int OnInit()
        {
            return Base.OnPluginStart();
        }

        public static void OnShutdown()
        {
            Base.OnPluginStop();
        }

        /// <summary>
        /// The stored table is what later calls such as getPermissionIDByName in
        /// OnPermissionOverviewEvent go through, so it must be set before those callbacks run.
        /// </summary>
        public static void OnSetFunctionPointers(TS3Functions functions)
        {
            TeamSpeak.Base.TS3Functions = functions;
        }

        public static void OnRegisterPluginId(string pluginId)
        {
            TeamSpeak.Base.PluginId = pluginId;
        }

        /// <summary>
        /// Returning 1 pairs with OnConfigure, which opens the settings window.
        /// </summary>
        public static int OnOffersConfigure()
        {
            return 1;
        }

        public static void OnConfigure()
        {
            Base.OpenMenuWindow(MenuWindow.Settings);
        }

        public static string OnCommandKeyword()
        {
            return "";
        }

        public static int OnProcessCommand(ulong serverConnectionHandlerID, string command)
        {
            return 0;
        }

        public static string OnInfoTitle()
        {
            return "Salty Chat";
        }

        /// <summary>
        /// On an established connection the local client's "SaltyChat" metadata is set first, which
        /// OnInfoData later reads back for client entries. The connect branch finds the game
        /// instance by server unique identifier, while the disconnect branch looks it up by
        /// connection handler id instead.
        /// </summary>
        public static void OnConnectionStatusChange(ulong serverConnectionHandlerId, int newStatus, uint errorNumber)
        {
            ConnectionStatus status = (ConnectionStatus) newStatus;
            Server server = new Server(serverConnectionHandlerId);

            if (status == ConnectionStatus.STATUS_CONNECTION_ESTABLISHED)
                server.LocalClient.SetMetaData("SaltyChat", "3.1.2");

            if (Base.TryGetGameInstance(server.UniqueIdentifier, out var gameInstance) && status == ConnectionStatus.STATUS_CONNECTION_ESTABLISHED)
                gameInstance.OnServerConnect(server);
            else if (status == ConnectionStatus.STATUS_DISCONNECTED && Base.TryGetGameInstance(serverConnectionHandlerId, out gameInstance))
                gameInstance.OnServerDisconnect();
        }

        /// <summary>
        /// Handles a client's own channel switch; OnClientMoved handles moves done by someone else,
        /// and both forward the same old and new channel pair.
        /// </summary>
        public static void OnClientMove(ulong serverConnectionHandlerId, ushort clientId, ulong oldChannelId, ulong newChannelId, int visibility, IntPtr moveMessagePtr)
        {
            Server server = new Server(serverConnectionHandlerId);

            if (Base.TryGetGameInstance(server.UniqueIdentifier, out var gameInstance))
                gameInstance.OnChannelMove(new Client(server, clientId), new Channel(server, oldChannelId), new Channel(server, newChannelId));
        }

        public static void OnClientMoved(ulong serverConnectionHandlerId, ushort clientId, ulong oldChannelId, ulong newChannelId, int visibility, ushort mover, IntPtr moverNamePtr, IntPtr moverUniqueIdentifierPtr, IntPtr moveMessagePtr)
        {
            Server server = new Server(serverConnectionHandlerId);

            if (Base.TryGetGameInstance(server.UniqueIdentifier, out var gameInstance))
                gameInstance.OnChannelMove(new Client(server, clientId), new Channel(server, oldChannelId), new Channel(server, newChannelId));
        }

        /// <summary>
        /// When input hardware turns on ("1") for one connection, every game instance on another
        /// connection is told "0", so only this connection is reported as capturing. The matching
        /// instance then gets the real value, which is null when the host passed no new value.
        /// </summary>
        public static void OnClientSelfVariableUpdate(ulong serverConnectionHandlerId, int flag, IntPtr oldValuePtr, IntPtr newValuePtr)
        {
            ClientProperty property = (ClientProperty) flag;
            string newValue = null;

            if (newValuePtr != IntPtr.Zero)
                newValue = TeamSpeak.Base.MarshalNativeUtf8ToManagedString(newValuePtr);

            if (property == ClientProperty.CLIENT_INPUT_HARDWARE && newValue == "1")
                foreach (GameInstance gameInstance in Base.GameInstances.Where(i => i.ServerConnectionHandle != serverConnectionHandlerId))
                    gameInstance.OnClientVariableUpdate(property, "0");

            if (!Base.TryGetGameInstance(new Server(serverConnectionHandlerId).UniqueIdentifier, out var instance))
                return;

            instance.OnClientVariableUpdate(property, newValue);
        }

        /// <summary>
        /// The raw status becomes true only for STATUS_TALKING, and whisper is true only when the
        /// flag equals exactly 1.
        /// </summary>
        public static void OnTalkStatusChange(ulong serverConnectionHandlerId, int status, int isReceivedWhisper, ushort clientId)
        {
            if (!Base.TryGetGameInstance(new Server(serverConnectionHandlerId).UniqueIdentifier, out var gameInstance))
                return;

            gameInstance.OnTalkStatusChange(new Client(new Server(serverConnectionHandlerId), clientId), status == (int) TalkStatus.STATUS_TALKING, isReceivedWhisper == 1);
        }

        /// <summary>
        /// The volume is passed by reference, so the game instance can overwrite the host's rolloff
        /// result; with no matching instance the host's value stays unchanged.
        /// </summary>
        public static void OnCustom3dRolloffCalculationClient(ulong serverConnectionHandlerId, ushort clientId, float distance, ref float volume)
        {
            if (!Base.TryGetGameInstance(serverConnectionHandlerId, out var gameInstance))
                return;

            gameInstance.On3dRolloffCalculation(new Client(new Server(serverConnectionHandlerId), clientId), distance, ref volume);
        }

        /// <summary>
        /// The sample buffer pointer is passed straight through for in-place editing; with no
        /// matching instance the audio is left untouched. The next three callbacks follow the same
        /// pattern.
        /// </summary>
        public static void OnEditPlaybackVoiceDataEvent(ulong serverConnectionHandlerId, ushort clientId, IntPtr samples, int sampleCount, int channels)
        {
            if (!Base.TryGetGameInstance(serverConnectionHandlerId, out var gameInstance))
                return;

            gameInstance.OnEditPlaybackVoiceDataEvent(new Client(new Server(serverConnectionHandlerId), clientId), samples, sampleCount, channels);
        }

        public static void OnEditPostProcessVoiceDataEvent(ulong serverConnectionHandlerId, ushort clientId, IntPtr samples, int sampleCount, int channels, IntPtr channelSpeakerArray, IntPtr channelFillMask)
        {
            if (!Base.TryGetGameInstance(serverConnectionHandlerId, out var gameInstance))
                return;

            gameInstance.OnEditPostProcessVoiceDataEvent(new Client(new Server(serverConnectionHandlerId), clientId), samples, sampleCount, channels, channelSpeakerArray, channelFillMask);
        }

        public static void OnEditMixedPlaybackVoiceDataEvent(ulong serverConnectionHandlerId, IntPtr samples, int sampleCount, int channels, IntPtr channelSpeakerArray, IntPtr channelFillMask)
        {
            if (!Base.TryGetGameInstance(serverConnectionHandlerId, out var gameInstance))
                return;

            gameInstance.OnEditMixedPlaybackVoiceDataEvent(samples, sampleCount, channels, channelSpeakerArray, channelFillMask);
        }

        /// <summary>
        /// The edited flag is by reference so the game instance can report whether it changed the
        /// captured samples.
        /// </summary>
        public static void OnEditCapturedVoiceDataEvent(ulong serverConnectionHandlerId, IntPtr samples, int sampleCount, int channels, ref int edited)
        {
            if (!Base.TryGetGameInstance(serverConnectionHandlerId, out var gameInstance))
                return;

            gameInstance.OnEditCapturedVoiceDataEvent(samples, sampleCount, channels, ref edited);
        }

        /// <summary>
        /// The event fires for every entry before any filtering. The filter below only limits the
        /// extensive-debug log line to the whisper power and needed whisper power permissions,
        /// whose ids are looked up by name on every call.
        /// </summary>
        public static void OnPermissionOverviewEvent(ulong serverConnectionHandlerId, ulong clientDatabaseId, ulong channelId, int overviewType, ulong overviewId1, ulong overviewId2, uint permissionId, int permissionValue, int permissionNegated, int permissionSkip)
        {
            PermissionOverview?.Invoke(null, new PermissionOverviewEventArgs(permissionId, permissionValue));

            if (Base.Configuration.LogLevel == LogLevel.ExtensiveDebug)
            {
                uint idWhisperPower = 0;
                TeamSpeak.Base.TS3Functions.getPermissionIDByName(serverConnectionHandlerId, "i_client_whisper_power", ref idWhisperPower);

                uint idNeededWhisperPower = 0;
                TeamSpeak.Base.TS3Functions.getPermissionIDByName(serverConnectionHandlerId, "i_client_needed_whisper_power", ref idNeededWhisperPower);

                if (permissionId != idWhisperPower && permissionId != idNeededWhisperPower)
                    return;

                Logger.LogExtensiveDebug($"OnPermissionOverviewEvent | serverConnectionHandlerId {serverConnectionHandlerId} / clientDatabaseId {clientDatabaseId} / channelId {channelId} / overviewType {overviewType} / overviewId1 {overviewId1} / overviewId2 {overviewId2} / permissionId {permissionId} / permissionValue {permissionValue} / permissionNegated {permissionNegated} / permissionSkip {permissionSkip}", LogChannel.Wrapper);
            }
        }

        public static void OnPermissionOverviewFinishedEvent(ulong serverConnectionHandlerId)
        {
            PermissionOverviewFinished?.Invoke(null, null);

            Logger.LogExtensiveDebug("OnPermissionOverviewFinishedEvent", LogChannel.Wrapper);
        }

        /// <summary>
        /// Fills the host's info panel text. Client entries show the "SaltyChat" metadata, or
        /// nothing when it is empty or whitespace; channel and server entries show their id and
        /// unique identifier; any other type clears the text.
        /// </summary>
        public static void OnInfoData(ulong serverConnectionHandlerID, ulong id, PluginItemType pluginItemType, ref string data)
        {
            switch (pluginItemType)
            {
                case PluginItemType.PLUGIN_CLIENT:
                    Client client = new Client(new Server(serverConnectionHandlerID), (ushort) id);
                    string metaData = client.GetMetaData("SaltyChat");

                    if (string.IsNullOrWhiteSpace(metaData))
                        data = null;
                    else
                        data = metaData;
                    break;
                case PluginItemType.PLUGIN_CHANNEL:
                    data = $"Channel ID: {id}";
                    break;
                case PluginItemType.PLUGIN_SERVER:
                    Server server = new Server(serverConnectionHandlerID);
                    data = "Server UID: " + server.UniqueIdentifier;
                    break;
                default:
                    data = null;
                    break;
            }
        }

        /// <summary>
        /// Hands the host a null-terminated array of menu item pointers allocated with
        /// AllocHGlobal, which the host can later release through OnFreeMemory.
        /// </summary>
        public static unsafe void OnInitMenus(PluginMenuItem*** menuItems, char** menuIcon)
        {
            // Must equal the number of CreateMenuItem calls below; the array is sized menuEntries
            // + 1 so the final slot can hold the null terminator, e.g. 3 entries need 4 pointer
            // slots.
            int menuEntries = 3;
            int i = 0;

            *menuItems = (PluginMenuItem**) Marshal.AllocHGlobal(sizeof(PluginMenuItem*) * (menuEntries + 1)).ToPointer();

            (*menuItems)[i++] = TeamSpeak.Base.CreateMenuItem(PluginMenuType.PLUGIN_MENU_TYPE_GLOBAL, (int) MenuItem.Settings, "Settings", "");
            (*menuItems)[i++] = TeamSpeak.Base.CreateMenuItem(PluginMenuType.PLUGIN_MENU_TYPE_GLOBAL, (int) MenuItem.Troubleshooting, "Troubleshooting", "");
            (*menuItems)[i++] = TeamSpeak.Base.CreateMenuItem(PluginMenuType.PLUGIN_MENU_TYPE_GLOBAL, (int) MenuItem.TermsOfUse, "Terms and Policies", "");

            (*menuItems)[i] = null;

            *menuIcon = null;
        }

        /// <summary>
        /// The ids compared here are the MenuItem values registered in OnInitMenus; any other id is
        /// ignored.
        /// </summary>
        public static void OnMenuItemEvent(ulong serverConnectionHandlerID, int pluginType, int menuItemId, ulong selectedItemId)
        {
            switch ((MenuItem) menuItemId)
            {
                case MenuItem.Settings:
                    Base.OpenMenuWindow(MenuWindow.Settings);
                    break;
                case MenuItem.Troubleshooting:
                    Base.OpenMenuWindow(MenuWindow.Troubleshooting);
                    break;
                case MenuItem.TermsOfUse:
                    Base.OpenMenuWindow(MenuWindow.TermsOfUse);
                    break;
            }
        }

        /// <summary>
        /// Null pointers from the host become null strings rather than being marshalled.
        /// </summary>
        public static int OnServerPermissionErrorEvent(ulong serverConnectionHandlerId, IntPtr errorMessagePointer, uint error, IntPtr returnCodePointer, uint failedPermissionId)
        {
            string errorMessage = errorMessagePointer != IntPtr.Zero ? TeamSpeak.Base.MarshalNativeUtf8ToManagedString(errorMessagePointer) : null;
            string returnCode = returnCodePointer != IntPtr.Zero ? TeamSpeak.Base.MarshalNativeUtf8ToManagedString(returnCodePointer) : null;

            PermissionError?.Invoke(null, new PermissionErrorEventArgs(serverConnectionHandlerId, errorMessage, (Error) error, returnCode, failedPermissionId));

            return 0;
        }

        public static int OnRequestAutoload()
        {
            return 0;
        }

        /// <summary>
        /// Uses FreeHGlobal, so any memory the host hands back here must have been allocated with
        /// AllocHGlobal.
        /// </summary>
        public static void OnFreeMemory(IntPtr intPtr)
        {
            Marshal.FreeHGlobal(intPtr);
        }
    }
}
