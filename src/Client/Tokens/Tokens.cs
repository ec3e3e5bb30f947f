using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Tokens;

/// <summary>
/// How fresh a token is: Expiring asks for a refresh, Expired for a new token.
/// </summary>
public enum TokenValidity
{
    Valid,
    Expiring,
    Expired
}

/// <summary>
/// The validity a token's times give: Expiring in the last quarter of its lifetime, Expired from
/// its expiry on. A token without an expiry stays Valid.
/// </summary>
public static class TokenValidityRule
{
    public static TokenValidity At(DateTimeOffset issuedAt, DateTimeOffset expires, DateTimeOffset now)
    {
        if (expires <= DateTimeOffset.UnixEpoch)
        {
            return TokenValidity.Valid;
        }

        if (now >= expires)
        {
            return TokenValidity.Expired;
        }

        return now >= expires - (expires - issuedAt) / 4 ? TokenValidity.Expiring : TokenValidity.Valid;
    }
}

/// <summary>
/// The claims token that the controller issues at sign-in: the raw token, forwarded unchanged,
/// and what the client reads from it.
/// </summary>
public class ClaimsToken
{
    public string Token { get; set; }

    public ClaimsTokenInfo Info { get; set; }
}

/// <summary>
/// What the client reads from a claims token.
/// </summary>
public class ClaimsTokenInfo
{
    public string TokenId { get; set; }

    public string Username { get; set; }

    public string DistinguishedName { get; set; }

    public DateTimeOffset IssuedAt { get; set; }

    public DateTimeOffset Expires { get; set; }

    public override string ToString()
    {
        return $"TokenId: {TokenId}, Username: {Username}, DistinguishedName: {DistinguishedName}, Expires: {Expires:u}";
    }
}

/// <summary>
/// An entitlement token for one site: the raw token, forwarded unchanged to the site's
/// gateways, and what the client reads from it.
/// </summary>
public class EntitlementToken
{
    public string Raw { get; set; }

    public EntitlementTokenInfo TokenInfo { get; set; }

    public SiteInfo SiteInfo { get; set; }

    public SiteEntitlements SiteEntitlements { get; set; }
}

/// <summary>
/// The token id and the addresses allocated to the client on the site.
/// </summary>
public class EntitlementTokenInfo
{
    public string TokenId { get; set; }

    public string AllocatedIpv4 { get; set; }

    public string AllocatedIpv6 { get; set; }

    public DateTimeOffset IssuedAt { get; set; }

    public DateTimeOffset Expires { get; set; }
}

/// <summary>
/// The site an entitlement token is for.
/// </summary>
public class SiteInfo
{
    public string Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public string SpaKey { get; set; }

    public string SpaKeyName { get; set; }

    public List<string> Routes { get; set; }

    public List<string> ExcludedRoutes { get; set; }

    public bool EntitlementBasedRouting { get; set; }

    public List<GatewayInfo> Gateways { get; set; }

    public List<BrokerInfo> ConnectionBrokers { get; set; }
}

/// <summary>
/// A gateway of a site. VpnProtocol is turned into the lower-case protocol name.
/// </summary>
public class GatewayInfo
{
    public string Name { get; set; }

    public string Host { get; set; }

    public string VpnProtocol { get; set; }

    public int Weight { get; set; }
}

/// <summary>
/// A connection broker of a site.
/// </summary>
public class BrokerInfo
{
    public string Name { get; set; }

    public string Host { get; set; }
}

/// <summary>
/// The entitlements that an entitlement token grants on its site.
/// </summary>
public class SiteEntitlements
{
    public List<Entitlement> Entitlements { get; set; } = [];

    public string ToEntitlementLogString()
    {
        return $"{Entitlements.Count} entitlement(s), policies: " +
               string.Join(", ", Entitlements.SelectMany(entitlement => entitlement.PolicyNames ?? []));
    }
}

/// <summary>
/// One entitlement and the policies that gave it.
/// </summary>
public class Entitlement
{
    public List<string> PolicyNames { get; set; } = [];
}
