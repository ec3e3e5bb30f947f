using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A device check the controller asks for: the result of Command with Parameters (e.g. "path",
    /// "name", "args") is sent as the claim ClaimName.
    /// </summary>
    public class OnDemandClaimContract
    {
        [JsonPropertyName("claimName")]
        public string ClaimName { get; set; }

        [JsonPropertyName("command")]
        public string Command { get; set; }

        [JsonPropertyName("parameters")]
        public Dictionary<string, string> Parameters { get; set; }

        public override string ToString()
        {
            var parameters = Parameters == null ? string.Empty : string.Join(", ", Parameters.Select(p => $"{p.Key}={p.Value}"));
            return $"{ClaimName}: {Command}({parameters})";
        }
    }

    /// <summary>
    /// The SHA-256 checksum (hex) of a device script named Name, kept in the file Filename.
    /// </summary>
    public class DeviceScriptChecksumContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("filename")]
        public string Filename { get; set; }

        [JsonPropertyName("checksumSha256")]
        public string ChecksumSha256 { get; set; }

        public override string ToString()
        {
            return $"{Name} ({Filename}, {ChecksumSha256})";
        }
    }

    /// <summary>
    /// A device script as downloaded from the controller.
    /// </summary>
    public class DeviceScriptFileContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("filename")]
        public string Filename { get; set; }

        [JsonPropertyName("file")]
        public byte[] File { get; set; }
    }
}
