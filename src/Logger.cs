/*
 * Every log call ends in Log, which drops a message below the configured LogLevel and maps the
 * rest to a host severity by the level's position in the table. Example: with LogLevel set to
 * Warning, LogInfo is dropped because Info < Warning, while LogError passes.
 */
namespace SaltyChat
{
    /// <summary>
    /// Writes to the host's log, dropping messages below the configured LogLevel.
    /// </summary>
    internal static class Logger
    {
        // The host's severities by LogLevel: DEVEL, DEBUG, INFO, WARNING, ERROR.
        private static readonly int[] _hostSeverities = { 5, 3, 4, 2, 1 };

        internal static void LogError(string message, LogChannel channel) => Log(LogLevel.Error, message, channel);

        internal static void LogWarning(string message, LogChannel channel) => Log(LogLevel.Warning, message, channel);

        internal static void LogInfo(string message, LogChannel channel) => Log(LogLevel.Info, message, channel);

        internal static void LogDebug(string message, LogChannel channel) => Log(LogLevel.Debug, message, channel);

        internal static void LogExtensive(string message, LogChannel channel) => Log(LogLevel.ExtensiveDebug, message, channel);

        internal static void LogExtensiveDebug(string message, LogChannel channel) => Log(LogLevel.ExtensiveDebug, message, channel);

        private static void Log(LogLevel level, string message, LogChannel channel)
        {
            if (level < Base.Configuration.LogLevel)
                return;

            // Nothing is written while logMessage is unset; the channel's enum name becomes the
            // host's log channel.
            TeamSpeak.Base.TS3Functions.logMessage?.Invoke(message, _hostSeverities[(int) level], channel.ToString(), 0);
        }
    }
}
