/*
 * Pairs a CA fingerprint with a URL host and round-trips both through one comma-joined string.
 */
using System;
using System.Linq;

namespace Shared.Client.Logic.Components.Profiles;

public class ConfiguringCollectiveIdentifier
{
    public string CaFingerprint { get; }
    public string UrlHost { get; }

    public ConfiguringCollectiveIdentifier(string caFingerprint, string urlHost)
    {
        CaFingerprint = caFingerprint;
        UrlHost = urlHost;
    }

    public ConfiguringCollectiveIdentifier(string identifier)
    {
        var split = identifier.Split(',');
        // Exactly one comma is required: "a,b" parses, while "a" or "a,b,c" throws, so neither
        // part may contain a comma.
        if (split.Length != 2)
            throw new FormatException($"{nameof(ConfiguringCollectiveIdentifier)} ({identifier}) has invalid format");

        CaFingerprint = split.First();
        UrlHost = split.Last();
    }

    public override string ToString()
    {
        return CaFingerprint + "," + UrlHost;
    }
}
