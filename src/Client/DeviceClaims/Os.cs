/*
 * Operating system description serialized to JSON with lower-case property names, with parent left
 * out when it is null. Its properties are set only by the full constructor or by derived types,
 * and the parameterless constructor leaves them all null. Equals and GetHashCode use the same six
 * fields, so Parent has no effect on either.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.DeviceClaims
{
    public class Os
    {
        [JsonPropertyName("name")] public string Name { get; protected set; }

        [JsonPropertyName("family")] public string Family { get; protected set; }

        [JsonPropertyName("version")] public string Version { get; protected set; }

        [JsonPropertyName("type")] public string Type { get; protected set; }

        [JsonPropertyName("platform")] public string Platform { get; protected set; }

        [JsonPropertyName("hostname")] public string Hostname { get; protected set; }

        [JsonPropertyName("parent")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Parent { get; protected set; }

        public Os()
        {
        }

        public Os(string name, string family, string version, string type, string platform, string hostname,
            string parent = null)
        {
            Name = name;
            Family = family;
            Version = version;
            Type = type;
            Platform = platform;
            Hostname = hostname;
            Parent = parent;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // Any Os, including instances of derived types, is compared field by field.
            return obj is Os os && Equals(os);
        }

        private bool Equals(Os other)
        {
            return string.Equals(Name, other.Name) && string.Equals(Family, other.Family) &&
                   string.Equals(Version, other.Version) && string.Equals(Type, other.Type) &&
                   string.Equals(Platform, other.Platform) && string.Equals(Hostname, other.Hostname);
        }

        public override int GetHashCode()
        {
            // Null fields hash as 0. Each step multiplies by 397 and XORs in the next field, so
            // when only Name is set the hash is Name's hash times 397 to the fifth, wrapping on
            // overflow in the default unchecked context.
            return (((((Name?.GetHashCode() ?? 0) * 397 ^ (Family?.GetHashCode() ?? 0)) * 397 ^
                      (Version?.GetHashCode() ?? 0)) * 397 ^ (Type?.GetHashCode() ?? 0)) * 397 ^
                    (Platform?.GetHashCode() ?? 0)) * 397 ^ (Hostname?.GetHashCode() ?? 0);
        }
    }
}
