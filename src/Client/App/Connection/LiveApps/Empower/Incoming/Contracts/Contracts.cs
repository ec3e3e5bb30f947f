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

    public class SetNoIntroMessageContract
    {
        [JsonPropertyName("noIntroMessage")]
        public bool NoIntroMessage { get; set; }
    }

    public class LogoutContract
    {
        [JsonPropertyName("clearCredentials")]
        public bool ClearCredentials { get; set; }
    }

    public class LaunchAppContract
    {
        [JsonPropertyName("uri")]
        public string Uri { get; set; }

        [JsonPropertyName("source")]
        public string Source { get; set; }
    }

    public class ConfirmMessageOfTheDayContract
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("hideMessage")]
        public bool HideMessage { get; set; }
    }

    /// <summary>
    /// The answer to a pending user action that asks for a value (password, pin, reason, OTP).
    /// </summary>
    public class RespondValueContract
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("value")]
        public string Value { get; set; }

        [JsonPropertyName("fido2Pin")]
        public string Fido2Pin { get; set; }
    }

    /// <summary>
    /// The answer to the pending sign-in; only the fields of its kind are read.
    /// </summary>
    public class LoginContract
    {
        [JsonPropertyName("username")]
        public string Username { get; set; }

        [JsonPropertyName("password")]
        public string Password { get; set; }

        [JsonPropertyName("rememberMe")]
        public bool RememberMe { get; set; }

        [JsonPropertyName("useStoredCredentials")]
        public bool UseStoredCredentials { get; set; }

        [JsonPropertyName("certificateThumbprint")]
        public string CertificateThumbprint { get; set; }

        [JsonPropertyName("pin")]
        public string Pin { get; set; }

        [JsonPropertyName("cancelPin")]
        public bool CancelPin { get; set; }

        [JsonPropertyName("refresh")]
        public bool Refresh { get; set; }

        [JsonPropertyName("switchUser")]
        public bool SwitchUser { get; set; }

        [JsonPropertyName("otp")]
        public string Otp { get; set; }

        [JsonPropertyName("fido2Pin")]
        public string Fido2Pin { get; set; }

        [JsonPropertyName("goToLogin")]
        public bool GoToLogin { get; set; }
    }
}
