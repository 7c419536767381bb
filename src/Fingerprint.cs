using System;
using System.IO;

namespace SaltyChat
{
    /// <summary>
    /// A persistent installation identifier, generated once on first boot and stored in the configuration.
    /// </summary>
    internal static class Fingerprint
    {
        private static readonly object _initLock = new object();
        private static string  _persistentId;
        private static volatile bool _initialized;

        /// <summary>
        /// The persistent installation ID (GUID string), or null if persistence is unavailable.
        /// </summary>
        internal static string PersistentId
        {
            get
            {
                if (!_initialized)
                {
                    Initialize();
                }

                return _persistentId;
            }
        }

        /// <summary>
        /// Generates or loads the persistent installation ID once. Thread-safe.
        /// </summary>
        internal static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            lock (_initLock)
            {
                // Checked again because another thread may have finished while this one waited for
                // the lock.
                if (_initialized)
                {
                    return;
                }

                try
                {
                    _persistentId = GetOrCreatePersistentId();
                }
                catch (Exception ex)
                {
                    Logger.LogError("Persistent fingerprint failed: " + ex.Message, LogChannel.Base);
                    _persistentId = null;
                }

                // Set even after a failure, so a failed attempt is never retried and PersistentId
                // stays null for the rest of the process. The volatile write comes after
                // _persistentId is assigned, so a reader that sees true also sees the ID.
                _initialized = true;
            }
        }

        private static string GetOrCreatePersistentId()
        {
            string existing = Base.Configuration?.PersistentFingerprint;
            // A stored value that isn't a valid GUID is replaced.
            if (!string.IsNullOrEmpty(existing) && Guid.TryParse(existing, out _))
            {
                return existing;
            }

            // First boot — generate and persist.
            Guid   newId = Guid.NewGuid();
            string idStr = newId.ToString();

            // Without a configuration, the new ID is returned but not saved, so the next process
            // run gets a different one.
            if (Base.Configuration != null)
            {
                Base.Configuration.PersistentFingerprint = idStr;
                Base.SaveConfiguration();
            }

            return idStr;
        }

        /// <summary>
        /// Returns true if the configuration file was created less than 24 hours ago, or if
        /// that cannot be determined. Always false in debug mode.
        /// </summary>
        internal static bool IsInstallFresh()
        {
            if (WebAPI.DebugMode)
            {
                return false;
            }

            try
            {
                if (File.Exists(Base.ConfigFilepath))
                {
                    DateTime written = File.GetCreationTime(Base.ConfigFilepath);
                    return DateTime.Now - written < TimeSpan.FromHours(24);
                }
            }
            catch
            {
                // Ignore
            }

            // Reached when the file is missing or reading its timestamp throws.
            return true; // treat as fresh if we can't tell
        }
    }
}
