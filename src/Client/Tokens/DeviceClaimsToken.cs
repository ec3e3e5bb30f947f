using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Shared.Base.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Tokens;

/// <summary>
/// The claims the client collects about its device. It is made and sent by the client unsigned.
/// Two tokens are equal when they hold the same claims, whatever the order they were added in.
/// </summary>
public class DeviceClaimsToken
{
    private readonly ComparableDictionary _claims = new(new Dictionary<string, object>());

    /// <summary>
    /// The claims by name.
    /// </summary>
    public IDictionary<string, object> Plain => _claims;

    public void AddClaims(ComparableDictionary claims)
    {
        foreach (var claim in claims)
        {
            AddClaim(claim.Key, claim.Value);
        }
    }

    /// <summary>
    /// Sets a claim; a later value replaces an earlier one. Device scripts add theirs in parallel.
    /// </summary>
    public void AddClaim(string name, object value)
    {
        lock (_claims) _claims[name] = value;
    }

    /// <summary>
    /// Adds the reason a user gave for a remedy claim, as the claim "reason.&lt;claimSuffix&gt;".
    /// </summary>
    public void AddReasonClaim(string claimSuffix, string value)
    {
        AddClaim("reason." + claimSuffix, value);
    }

    public override bool Equals(object obj)
    {
        return obj is DeviceClaimsToken other && _claims.ContentEquals(other._claims);
    }

    /// <summary>
    /// Made from the claim names only, in any order, so equal tokens hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        return _claims.Keys.Aggregate(_claims.Count, (hash, key) => hash ^ key.GetStableHashCode());
    }
}

/// <summary>
/// Reads tokens from their text form and writes the device claims token. A token is three
/// base64url parts, "header.payload.signature", whose payload is JSON; the client reads the
/// payload and leaves the signature to the controller and the gateways. The device claims token
/// is unsigned (algorithm "none", empty signature).
/// </summary>
public static class TokenParser
{
    private const string UnsignedHeader = "{\"alg\":\"none\",\"typ\":\"JWT\"}";

    public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken)
    {
        return Base64Url(Encoding.UTF8.GetBytes(UnsignedHeader)) + "." +
               Base64Url(Encoding.UTF8.GetBytes(Serializer.ToJson(deviceClaimsToken.Plain))) + ".";
    }

    /// <summary>
    /// Throws InvalidClaimsTokenException when the text is not a token with the claims payload.
    /// </summary>
    public static ClaimsToken ParseClaimsToken(string token)
    {
        var payload = ReadPayload<ClaimsPayload>(token);
        if (string.IsNullOrEmpty(payload.Jti))
        {
            throw new InvalidClaimsTokenException("The claims token has no token id.");
        }

        return new ClaimsToken
        {
            Token = token,
            Info = new ClaimsTokenInfo
            {
                TokenId = payload.Jti,
                Username = payload.Username,
                DistinguishedName = payload.DistinguishedName,
                IssuedAt = DateTimeOffset.FromUnixTimeSeconds(payload.Iat),
                Expires = DateTimeOffset.FromUnixTimeSeconds(payload.Exp)
            }
        };
    }

    /// <summary>
    /// Throws InvalidClaimsTokenException when the text is not a token with a site.
    /// </summary>
    public static EntitlementToken ParseEntitlementToken(string token)
    {
        var payload = ReadPayload<EntitlementPayload>(token);
        if (string.IsNullOrEmpty(payload.Jti) || payload.Site == null)
        {
            throw new InvalidClaimsTokenException("The entitlement token has no token id or site.");
        }

        return new EntitlementToken
        {
            Raw = token,
            TokenInfo = new EntitlementTokenInfo
            {
                TokenId = payload.Jti,
                AllocatedIpv4 = payload.AllocatedIpv4,
                AllocatedIpv6 = payload.AllocatedIpv6,
                IssuedAt = DateTimeOffset.FromUnixTimeSeconds(payload.Iat),
                Expires = DateTimeOffset.FromUnixTimeSeconds(payload.Exp)
            },
            SiteInfo = payload.Site,
            SiteEntitlements = new SiteEntitlements { Entitlements = payload.Entitlements ?? [] }
        };
    }

    private static T ReadPayload<T>(string token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 })
        {
            throw new InvalidClaimsTokenException("The token does not have three parts.");
        }

        try
        {
            return Serializer.ToObject<T>(Encoding.UTF8.GetString(FromBase64Url(parts[1]))) ??
                   throw new InvalidClaimsTokenException("The token has an empty payload.");
        }
        catch (FormatException e)
        {
            throw new InvalidClaimsTokenException($"The token payload cannot be read: {e.Message}");
        }
    }

    private static string Base64Url(byte[] bytes)
    {
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static byte[] FromBase64Url(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }

    private class ClaimsPayload
    {
        public string Jti { get; set; }
        public long Iat { get; set; }
        public long Exp { get; set; }
        public string Username { get; set; }
        public string DistinguishedName { get; set; }
    }

    private class EntitlementPayload
    {
        public string Jti { get; set; }
        public long Iat { get; set; }
        public long Exp { get; set; }
        public string AllocatedIpv4 { get; set; }
        public string AllocatedIpv6 { get; set; }
        public SiteInfo Site { get; set; }
        public List<Entitlement> Entitlements { get; set; }
    }
}
