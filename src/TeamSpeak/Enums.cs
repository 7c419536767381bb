/*
 * Numeric codes shared with the host: the wrappers cast them to uint or UIntPtr as flags and
 * compare call results with Error.ERROR_ok.
 */
namespace TeamSpeak
{
    // Values are the host SDK's; only the members the plugin uses are listed.
    public enum ConnectionStatus
    {
        STATUS_DISCONNECTED = 0,
        /// <summary>
        /// Unnumbered members count up from 0, so STATUS_CONNECTING is 1 and
        /// STATUS_CONNECTION_ESTABLISHED is 4; the console in the Host stub steps through 1 to 4 on
        /// connect.
        /// </summary>
        STATUS_CONNECTING,
        STATUS_CONNECTED,
        STATUS_CONNECTION_ESTABLISHING,
        STATUS_CONNECTION_ESTABLISHED,
    }

    public enum TalkStatus
    {
        STATUS_NOT_TALKING = 0,
        STATUS_TALKING = 1,
        STATUS_TALKING_WHILE_DISABLED = 2,
    }

    public enum ClientProperty
    {
        CLIENT_UNIQUE_IDENTIFIER = 0,
        CLIENT_NICKNAME = 1,
        CLIENT_INPUT_MUTED = 5,
        CLIENT_OUTPUT_MUTED = 6,
        CLIENT_INPUT_HARDWARE = 8,
        CLIENT_OUTPUT_HARDWARE = 9,
        CLIENT_META_DATA = 15,
    }

    public enum VirtualServerProperty
    {
        VIRTUALSERVER_UNIQUE_IDENTIFIER = 0,
    }

    public enum PluginItemType
    {
        PLUGIN_SERVER = 0,
        PLUGIN_CHANNEL,
        PLUGIN_CLIENT,
    }

    public enum PluginMenuType
    {
        PLUGIN_MENU_TYPE_GLOBAL = 0,
    }

    public enum Error : uint
    {
        ERROR_ok = 0,
        /// <summary>
        /// The wrappers treat any nonzero result as failure, and the Host stub returns this code
        /// whenever it refuses a call.
        /// </summary>
        ERROR_undefined = 1,
    }

    /// <summary>
    /// Speaker flags of channelSpeakerArray, one per audio channel.
    /// </summary>
    public enum Speaker : uint
    {
        SPEAKER_FRONT_LEFT = 0x1,
        SPEAKER_FRONT_RIGHT = 0x2,
    }
}
