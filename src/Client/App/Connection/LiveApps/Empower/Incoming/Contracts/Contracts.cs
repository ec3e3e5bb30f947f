using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    public class SetAutoSamlContract
    {
        [JsonPropertyName("autoSaml")]
        public bool AutoSaml { get; set; }
    }

    public class SetAutoStartContract
    {
        [JsonPropertyName("autoStart")]
        public bool AutoStart { get; set; }
    }

    public class SetLocaleContract
    {
        [JsonPropertyName("locale")]
        public string Locale { get; set; }
    }

    public class SetPinCachingContract
    {
        [JsonPropertyName("pinCaching")]
        public bool PinCaching { get; set; }
    }

    public class SetProfileContract
    {
        /// <summary>
        /// Id of the profile to switch to.
        /// </summary>
        [JsonPropertyName("profile")]
        public string Profile { get; set; }
    }

    /// <summary>
    /// What a web UI reports about its device and browser.
    /// </summary>
    public class SetSystemInformationContract
    {
        [JsonPropertyName("locale")]
        public string Locale { get; set; }

        [JsonPropertyName("os")]
        public string Os { get; set; }

        [JsonPropertyName("version")]
        public string Version { get; set; }

        [JsonPropertyName("deviceId")]
        public string DeviceId { get; set; }

        [JsonPropertyName("browser")]
        public BrowserInformation Browser { get; set; }

        [JsonPropertyName("host")]
        public string Host { get; set; }
    }

    /// <summary>
    /// A profile link, to validate or to add as a new profile.
    /// </summary>
    public class UrlContract
    {
        [JsonPropertyName("url")]
        public string Url { get; set; }

        [JsonPropertyName("autoLogin")]
        public bool AutoLogin { get; set; }
    }

    public class VerifyUserApprovalContract
    {
    }

    /// <summary>
    /// Names the user action a response is for.
    /// </summary>
    public class RespondGenericContract
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }
    }

    /// <summary>
    /// Result of validating a link that matches a profile already there.
    /// </summary>
    public class ExistingProfileResultContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }
    }
}
