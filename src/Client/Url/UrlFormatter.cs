/*
 * Turns a user-entered controller URL into a lowercased https origin and reads its path as a
 * base64url-encoded JSON config. ValidateControllerUrl chains NormalizedControllerUrl, which also
 * extracts the path via GetUrlConfig, ParseUrlConfig, which decodes through ParseBase64Url, and
 * checks on the config. The first failing step throws a UrlException with its display message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Url
{
    public static class UrlFormatter
    {
        public static Uri? NormalizedControllerUrl(string controllerUrl)
        {
            return NormalizedControllerUrl(controllerUrl, out _);
        }

        /// <summary>
        /// Normalizes a controller url.
        /// </summary>
        /// <param name="controllerUrl">The url to normalize. An absolute or relative url.</param>
        /// <param name="urlConfig">The local path of the input url without the leading '/'.</param>
        /// <returns>A normalized absolute url, or null if the url is invalid.</returns>
        public static Uri? NormalizedControllerUrl(string? controllerUrl, out string? urlConfig)
        {
            urlConfig = null;
            if (string.IsNullOrWhiteSpace(controllerUrl))
            {
                return null;
            }

            // Remove invalid characters.
            controllerUrl = Regex.Replace(controllerUrl!, "\\r\\n?|\\n|\\s+", "");

            if (controllerUrl.StartsWith("evsatix://", StringComparison.Ordinal))
            {
                // Replace swaps every occurrence of the prefix, not only the leading one.
                controllerUrl = controllerUrl.Replace("evsatix://", "https://");
            }
            // The client should always connect over https:// to the controller.
            else if (!controllerUrl.StartsWith("https://", StringComparison.Ordinal))
            {
                controllerUrl = controllerUrl.Insert(0, "https://");
            }

            if (!Uri.IsWellFormedUriString(controllerUrl, UriKind.Absolute))
            {
                return null;
            }

            var uri = new Uri(controllerUrl.Trim());

            // The path is taken before lowercasing, so the config keeps its case.
            urlConfig = GetUrlConfig(uri);

            return new Uri(uri.GetLeftPart(UriPartial.Authority).ToLower());
        }

        public static string? GetUrlConfig(Uri? controllerUrl)
        {
            // An absolute URI without a path has LocalPath "/", which gives "" rather than null;
            // LocalPath is percent-decoded.
            if (string.IsNullOrEmpty(controllerUrl?.LocalPath))
            {
                return default;
            }

            return controllerUrl.LocalPath[1..];
        }

        /// <summary>
        /// Converts base64url to standard base64 by mapping '-' and '_' to '+' and '/' and
        /// restoring padding; a 6-character input gets "==", and a length of 1 modulo 4 can never
        /// be valid.
        /// </summary>
        private static byte[] ParseBase64Url(string base64)
        {
            base64 = base64.Replace('-', '+');
            base64 = base64.Replace('_', '/');

            return (base64.Length % 4) switch
            {
                2 => Convert.FromBase64String(base64 + "=="),
                3 => Convert.FromBase64String(base64 + "="),
                0 => Convert.FromBase64String(base64),
                _ => throw new FormatException("Illegal base64url string!"),
            };
        }

        /// <summary>
        /// Any failure, whether bad base64, bad JSON or a null result dereferenced by the log line,
        /// is logged with the raw input and yields null.
        /// </summary>
        public static UrlConfigContract? ParseUrlConfig(string configJsonBase64)
        {
            try
            {
                var config = Serializer.ToObject<UrlConfigContract>(Encoding.UTF8.GetString(ParseBase64Url(configJsonBase64)));
                Log.Info("URL config parsed. Profile name: " + config.ProfileName);
                return config;
            }
            catch (Exception e)
            {
                Log.Warn("Invalid URL config received. " + e.Message + ". config: " + configJsonBase64);
            }

            return null;
        }

        public static Uri ValidateControllerUrl(string url, IEnumerable<string>? collectivesControllingProfiles, out UrlConfigContract urlConfig)
        {
            // Fails in a fixed order: no valid URL, no path config, undecodable config, missing CA
            // fingerprint or identity provider, then an admin-controlled fingerprint.
            var normalizedUrl = NormalizedControllerUrl(url, out var base64Config)
                                ?? throw new UrlException("Invalid Controller URL.", DisplayMessages.InvalidControllerUrl);

            if (string.IsNullOrEmpty(base64Config))
            {
                throw new UrlException("Received URL without config.", DisplayMessages.LoginValidationFailed);
            }

            urlConfig = ParseUrlConfig(base64Config) ?? throw new UrlException("Received invalid config in the URL.", DisplayMessages.LoginValidationFailed);

            if (string.IsNullOrEmpty(urlConfig.CaFingerprint) || string.IsNullOrEmpty(urlConfig.IdentityProviderName))
            {
                throw new UrlException("URL Config does not include CA Fingerprint or Identity Provider.", DisplayMessages.UnsupportedUrl);
            }

            var fingerprint = urlConfig.CaFingerprint;

            // Fingerprints are matched case-insensitively, and a null list skips this check.
            if (collectivesControllingProfiles is not null && collectivesControllingProfiles.CaseInsensitiveContains(fingerprint))
            {
                throw new UrlException("Profile creation for this collective is controlled by the administrator.", DisplayMessages.ProfilesControlledByAdmin);
            }

            return normalizedUrl;
        }
    }
}
