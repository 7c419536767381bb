/*
 * Sends log calls to the SaltyChat Logger on the Fleck channel, with each severity method mapped
 * to a matching Logger call. In all four methods, a non-null exception turns the call into an
 * error whose text is the message, a newline, then the exception. A public console-writing
 * delegate and a minimum level are kept as shared static state.
 */
using System;
using SaltyChat;

namespace Fleck
{
    public class FleckLog
    {
        public static LogLevel Level = LogLevel.Info;
        public static Action<LogLevel, string, Exception> LogAction = (level, message, ex) =>
        {
            // Only levels at or above Level are printed, so raising Level silences the lower ones.
            if (level >= Level)
            {
                Console.WriteLine("{0} [{1}] {2} {3}", DateTime.Now, level, message, ex);
            }
        };

        public static void Warn(string message, Exception ex = null)
        {
            if (ex != null)
                Logger.LogError(string.Format("{0}{1}{2}", message, Environment.NewLine, ex), LogChannel.Fleck);
            else
                Logger.LogWarning(message, LogChannel.Fleck);
        }

        public static void Error(string message, Exception ex = null)
        {
            if (ex != null)
                Logger.LogError(string.Format("{0}{1}{2}", message, Environment.NewLine, ex), LogChannel.Fleck);
            else
                Logger.LogError(message, LogChannel.Fleck);
        }

        public static void Debug(string message, Exception ex = null)
        {
            // Without an exception, Debug goes to LogExtensive; with one, it is raised to an
            // error.
            if (ex != null)
                Logger.LogError(string.Format("{0}{1}{2}", message, Environment.NewLine, ex), LogChannel.Fleck);
            else
                Logger.LogExtensive(message, LogChannel.Fleck);
        }

        public static void Info(string message, Exception ex = null)
        {
            if (ex != null)
                Logger.LogError(string.Format("{0}{1}{2}", message, Environment.NewLine, ex), LogChannel.Fleck);
            else
                Logger.LogInfo(message, LogChannel.Fleck);
        }
    }
}
