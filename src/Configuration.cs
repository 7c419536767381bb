/*
 * Holds the plugin settings that Newtonsoft.Json reads and writes. The JsonProperty attributes opt
 * these internal properties into serialization, and StringEnumConverter stores enum values by
 * member name rather than by number. Property initializers supply the defaults, so a freshly
 * constructed instance is the default configuration. ValidateExpertMode forces the expert-only
 * settings back to those defaults whenever ExpertMode is off.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SaltyChat
{
    internal class Configuration
    {
        [JsonProperty]
        internal string WebSocketAddress { get; set; } = "127.0.0.1:38088";

        [JsonProperty]
        internal string[] OriginExceptions { get; set; } = new[] { "^http:\\/\\/resource$", "^(?:(?!http).)*$" };

        [JsonProperty]
        internal int InstanceTimeout { get; set; } = 6;

        [JsonProperty]
        internal bool Is3dEnabled { get; set; } = true;

        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty]
        internal LogLevel LogLevel { get; set; } = LogLevel.Info;

        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        internal StereoMode PhoneOffset { get; set; } = StereoMode.RightOnly;

        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        internal StereoMode RadioOffset { get; set; } = StereoMode.LeftOnly;

        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty]
        internal StereoMode SecondaryRadioOffset { get; set; } = StereoMode.RightOnly;

        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty]
        internal UpdateBranch UpdateBranch { get; set; }

        [JsonProperty]
        internal bool AccptedTerms300 { get; set; }

        [JsonProperty]
        internal bool ExpertMode { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty]
        internal MicClickMode MicClickMode { get; set; }

        internal Configuration()
        {
        }

        /// <summary>
        /// Compares against a new default instance and returns false if any setting had to be
        /// reset; when ExpertMode is on it returns true without checking anything.
        /// </summary>
        internal bool ValidateExpertMode()
        {
            bool result = true;
            if (!ExpertMode)
            {
                var defaultConfig = new Configuration();
                // Relies on enum declaration order: any branch declared after Beta counts as
                // expert-only.
                if (UpdateBranch > UpdateBranch.Beta)
                {
                    UpdateBranch = defaultConfig.UpdateBranch;
                    result = false;
                }

                if (LogLevel != defaultConfig.LogLevel)
                {
                    LogLevel = defaultConfig.LogLevel;
                    result = false;
                }

                if (WebSocketAddress != defaultConfig.WebSocketAddress)
                {
                    WebSocketAddress = defaultConfig.WebSocketAddress;
                    result = false;
                }

                // The null test runs first so SequenceEqual is never called on null; a null list,
                // or one holding the same patterns in another order, is replaced by the default
                // array.
                if (OriginExceptions == null || !OriginExceptions.SequenceEqual(defaultConfig.OriginExceptions))
                {
                    OriginExceptions = defaultConfig.OriginExceptions;
                    result = false;
                }
            }

            return result;
        }
    }
}
