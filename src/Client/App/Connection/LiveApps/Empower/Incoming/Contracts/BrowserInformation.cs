/*
 * Carries a browser client's self-description, read from JSON, and gives it value equality, so two
 * reports with the same fields count as the same browser.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// What a browser client reports about itself. It is sent as the "browser" device claim, so it
    /// compares by value.
    /// </summary>
    public class BrowserInformation
    {
        [JsonPropertyName("name")] public string Name { get; set; }

        [JsonPropertyName("version")] public string Version { get; set; }

        [JsonPropertyName("engine")] public string Engine { get; set; }

        [JsonPropertyName("timeZone")] public string TimeZone { get; set; }

        [JsonPropertyName("deviceType")] public string DeviceType { get; set; }

        [JsonPropertyName("cpuArch")] public string CpuArch { get; set; }

        [JsonPropertyName("isJavaEnabled")] public bool IsJavaEnabled { get; set; }

        [JsonPropertyName("screenWidth")] public int ScreenWidth { get; set; }

        [JsonPropertyName("screenHeight")] public int ScreenHeight { get; set; }

        [JsonPropertyName("plugins")] public string[] Plugins { get; set; }

        public override bool Equals(object obj)
        {
            // Strings compare ordinally with ==. A null plugin list counts as empty, so null
            // equals new string[0]. ["a","b"] and ["b","a"] differ, because SequenceEqual keeps
            // order.
            return obj is BrowserInformation other &&
                   Name == other.Name && Version == other.Version && Engine == other.Engine &&
                   TimeZone == other.TimeZone && DeviceType == other.DeviceType && CpuArch == other.CpuArch &&
                   IsJavaEnabled == other.IsJavaEnabled && ScreenWidth == other.ScreenWidth &&
                   ScreenHeight == other.ScreenHeight &&
                   (Plugins ?? Array.Empty<string>()).SequenceEqual(other.Plugins ?? Array.Empty<string>());
        }

        public override int GetHashCode()
        {
            // Leaves out IsJavaEnabled and Plugins. Equal objects match on all eight combined
            // fields, so they still hash alike. Objects that differ only in the left-out fields
            // just share a hash.
            return HashCode.Combine(Name, Version, Engine, TimeZone, DeviceType, CpuArch, ScreenWidth, ScreenHeight);
        }
    }
}
