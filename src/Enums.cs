namespace SaltyChat
{
    /// <summary>
    /// Ascending severity: "level >= Level" means at least as severe as Level.
    /// </summary>
    public enum LogLevel
    {
        ExtensiveDebug,
        Debug,
        Info,
        Warning,
        Error,
    }

    public enum LogChannel
    {
        Base,
        Fleck,
        GameInstance,
        WebSocketOnOpen,
        WebSocketOnClose,
        WebSocketOnMessage,
        WebSocketSendMessage,
        WebSocketForbiddenOrigin,
        Wrapper,
    }

    public enum StereoMode
    {
        LeftOnly,
        RightOnly,
        Stereo,
    }

    public enum UpdateBranch
    {
        Stable,
        Beta,
        Preview,
    }

    public enum MicClickMode
    {
        Always,
        Never,
        ScriptDependent,
    }

    public enum MenuWindow
    {
        Settings,
        Troubleshooting,
        TermsOfUse,
    }

    /// <summary>
    /// The ids of the host menu items made in OnInitMenus.
    /// </summary>
    public enum MenuItem
    {
        Settings,
        Troubleshooting,
        TermsOfUse,
    }
}
