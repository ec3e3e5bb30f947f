/*
 * Builds the set of claims a client reports about its device, and refreshes that set into a new
 * DeviceClaimsToken. GetSystemClaims starts from the provider's custom claims. For service client
 * types it adds claims taken from environment variables, then a fixed set of keys from the system
 * information provider, plus IPs read locally. RenewAndMigrateClaims puts that result into a fresh
 * token and carries over reason claims from the old one. GetOnDemandClaimValue separately answers
 * single claim commands from an on-demand provider. The network and environment helpers log their
 * expected failures and return empty or partial results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.DeviceClaims;

public static class DeviceClaimCollector
{
    /// <summary>
    /// Claim keys written into every system claims set; changing a value renames that claim in the
    /// tokens built from it.
    /// </summary>
    private const string NameAdminClaim = "isUserAdmin";
    private const string NameClientVersion = "clientVersion";
    private const string NameOs = "os";
    private const string NameLocale = "language";
    private const string NameFirewallEnabled = "isFirewallEnabled";
    private const string NameMacAddresses = "macAddresses";
    private const string NameDnsSuffixes = "dnsSuffixes";
    private const string NameClientIps = "clientIPs";
    private const string NameMultiUser = "isMultiUser";
    private const string NameIsAlwaysOn = "isAlwaysOn";
    private const string NameClientType = "clientType";
    /// <summary>
    /// Only environment variables whose names begin with this text become claims, and its length is
    /// cut off the front before the name is converted.
    /// </summary>
    public static string ClaimPrefix = "EVSATIX_CLAIM_";
    /// <summary>
    /// Key of the current user claim, which is added only when the provider returns a non-empty
    /// user name.
    /// </summary>
    public static string CurrentUser = "currentUser";
    /// <summary>
    /// A key matches an entry here either exactly or as the entry followed by a dot, so "reason"
    /// and "reason.login" migrate but "reasons" does not.
    /// </summary>
    private static readonly List<string> MigrateKeys = ["reason"];

    // Used to define what claims should be migrated to a new claims object if it already exists.
    // For example, if an expired token existed that had the reason claim, it will be migrated to another token.

    public static bool IsServiceType(this ClientType clientType)
    {
        // Only these three client types read claims from environment variables in GetSystemClaims.
        return clientType is ClientType.PathConfigImport or ClientType.QuickConnect or ClientType.RuntimeConfigImport;
    }

    public static ComparableDictionary GetSystemClaims(this ISystemInformationProvider systemInformationProvider,
        ClientType clientType)
    {
        // Custom claims form the base that every later Add writes into.
        var claims = systemInformationProvider.GetCustomClaims() ?? new Dictionary<string, object>();
        if (clientType.IsServiceType())
        {
            // Add claims from environment variables if defined.
            foreach (var pair in GetEnvironmentVariableClaims())
            {
                // Environment claims go in before the fixed keys. On the fallback Dictionary, Add
                // throws on a key that is already present, so EVSATIX_CLAIM_OS, which becomes
                // "os", would collide with the os claim added below.
                claims.Add(pair.Key, pair.Value);
            }
        }

        // Get admin claim and add it.
        var admin = systemInformationProvider.IsAdmin();
        claims.Add(NameAdminClaim, admin);

        // Get client version claim and add it.
        var clientVersion = systemInformationProvider.GetClientVersion();
        claims.Add(NameClientVersion, clientVersion);

        // Get OS information and add it.
        var os = systemInformationProvider.OsInformation;
        claims.Add(NameOs, os);

        // Get locale
        var locale = systemInformationProvider.GetLocale();
        claims.Add(NameLocale, locale);

        // Get firewall state.
        var firewallEnabled = systemInformationProvider.IsFirewallEnabled();
        claims.Add(NameFirewallEnabled, firewallEnabled);

        // Get Mac addresses.
        var macAddresses = systemInformationProvider.GetFilteredMacAddresses();
        claims.Add(NameMacAddresses, macAddresses);

        // Get DNS suffix
        try
        {
            // DNS suffixes are the only provider value wrapped in a try. A failure from the
            // provider or the list wrapper drops the key entirely rather than storing an empty
            // list.
            var dnsSuffixes = new ComparableList(systemInformationProvider.GetFilteredDnsSuffixes());
            claims.Add(NameDnsSuffixes, dnsSuffixes);
        }
        catch (Exception e)
        {
            // Collection continues after this warning, so callers must allow for a claims set with
            // no dnsSuffixes key.
            Log.Warn("Failed to collect DNS suffixes: " + e.Message);
        }

        // Get multi user
        claims.Add(NameMultiUser, systemInformationProvider.IsMultiUser());

        // Get is always on
        claims.Add(NameIsAlwaysOn, systemInformationProvider.IsAlwaysOn());

        // Get client IPs
        var clientIps = clientType is ClientType.RestApi or ClientType.PgClient
            ? new ComparableList()
            : GetClientIps();
        // RestApi and PgClient still get the clientIPs key, but with an empty list, so no network
        // interfaces are read for them.
        claims.Add(NameClientIps, clientIps);

        // Get client type.
        claims.Add(NameClientType, clientType.ToString().ToLower());

        // Get current user
        var currentUser = systemInformationProvider.GetCurrentUser();
        // A null or empty user leaves the currentUser key out rather than storing an empty value.
        if (!string.IsNullOrEmpty(currentUser))
        {
            claims.Add(CurrentUser, currentUser);
        }

        // Convert collected claims dictionary to ComparableDictionary
        return new ComparableDictionary(claims);
    }

    /// <summary>
    /// Maps the command name to one provider call, reading the path or name parameter it needs. An
    /// unknown command gives null.
    /// </summary>
    public static object? GetOnDemandClaimValue(this IOnDemandClaimProvider onDemandClaimProvider,
        OnDemandClaimContract onDemandClaim)
    {
        // Any exception, whether from the provider or from reading a parameter, ends here. It is
        // logged with the claim name and the method returns null, so callers cannot tell a failure
        // from an unknown command.
        try
        {
            // Get claim value
            return onDemandClaim.Command switch
            {
                "fileExists" =>
                    onDemandClaimProvider.FileExists(onDemandClaim.Parameters["path"]),
                "fileSize" =>
                    onDemandClaimProvider.FileSize(onDemandClaim.Parameters["path"]),
                "fileCreated" =>
                    onDemandClaimProvider.FileCreated(onDemandClaim.Parameters["path"]),
                "fileUpdated" =>
                    onDemandClaimProvider.FileUpdated(onDemandClaim.Parameters["path"]),
                "fileVersion" =>
                    onDemandClaimProvider.FileVersion(onDemandClaim.Parameters["path"]),
                "fileSha512" =>
                    onDemandClaimProvider.FileSHA512(onDemandClaim.Parameters["path"]),
                "processRunning" =>
                    onDemandClaimProvider.ProcessRunning(onDemandClaim.Parameters["name"]),
                "processList" => new ComparableList(
                    onDemandClaimProvider.ProcessList().Distinct().ToList()),
                "serviceRunning" =>
                    onDemandClaimProvider.ServiceRunning(onDemandClaim.Parameters["name"]),
                "serviceList" => onDemandClaimProvider.ServiceList(),
                "regExists" =>
                    onDemandClaimProvider.RegExists(onDemandClaim.Parameters["path"]),
                "regQuery" =>
                    onDemandClaimProvider.RegQuery(onDemandClaim.Parameters["path"]),
                _ => null
            };
        }
        catch (Exception e)
        {
            Log.Warn(
                "On-demand claim '" + onDemandClaim.ClaimName + "' retrieval failed with error. Reason: " +
                e.Message);
        }

        // Reached only after an exception was caught, because every successful switch arm returns.
        return null;
    }

    /// <summary>
    /// Builds a new token from fresh system claims first and only then adds the migrated keys from
    /// the old token. Nothing else from the old token is carried over.
    /// </summary>
    public static DeviceClaimsToken RenewAndMigrateClaims(this ISystemInformationProvider systemInformationProvider,
        DeviceClaimsToken oldToken, ClientType clientType)
    {
        var newClaims = new DeviceClaimsToken();

        // Get current system claims.
        var systemClaims = systemInformationProvider.GetSystemClaims(clientType);

        // Add claims.
        newClaims.AddClaims(systemClaims);

        // Migrate claims from old token (a reason is kept as "reason.<suffix>").
        foreach (var migrateKey in oldToken.Plain.Keys.Where(k => MigrateKeys.Any(m => k == m || k.StartsWith(m + "."))).ToList())
        {
            // The keys come from this same Plain collection, so the lookup normally succeeds; a
            // miss skips the key instead of throwing.
            if (!oldToken.Plain.TryGetValue(migrateKey, out var migrateValue))
            {
                continue;
            }

            newClaims.AddClaim(migrateKey, migrateValue);
        }

        return newClaims;
    }

    /// <summary>
    /// Collects both IPv4 and IPv6 unicast addresses from interfaces that are up and whose name
    /// does not contain "teredo" in any letter case.
    /// </summary>
    private static ComparableList GetClientIps()
    {
        var ips = new List<string>();
        // Only NetworkInformationException is caught. Addresses gathered from earlier interfaces
        // before it was thrown are kept and returned.
        try
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == OperationalStatus.Up && i.Name.ToLower().Contains("teredo") == false);

            foreach (var netNetworkAdapter in interfaces)
            {
                var ipInfos = netNetworkAdapter
                    .GetIPProperties()
                    .UnicastAddresses
                    .Where(ipInfo =>
                        // Ignore link-local addresses
                        !ipInfo.Address.IsIPv6LinkLocal &&
                        // Ignore loopback addresses
                        IPAddress.IsLoopback(ipInfo.Address) == false &&
                        // Filter out self assigned addresses (169.254.x.x)
                        ipInfo.Address.ToString().StartsWith("169.254.") == false)
                    .Select(ipInfo => ipInfo.Address.ToString()).ToList();

                ips.AddRange(ipInfos);
            }
        }
        catch (NetworkInformationException e)
        {
            Log.Warn("Unable to get client IPs for device claims: " + e.GetMessage());
        }

        // Distinct removes an address reported by more than one interface and keeps the order in
        // which each was first seen.
        return new ComparableList(ips.Distinct().ToList());
    }

    /// <summary>
    /// The optional delegate replaces the system interface list as the source; without it, every
    /// interface on the machine is read.
    /// </summary>
    public static ComparableList GetMacAddresses(
        Func<IEnumerable<NetworkInterface>>? getNetworkFilters = null)
    {
        try
        {
            var filterNetwork = getNetworkFilters != null
                ? getNetworkFilters()
                : NetworkInterface.GetAllNetworkInterfaces();

            // Interfaces with an empty physical address and loopback interfaces are dropped.
            // Sorting by Id keeps the order stable between calls, so equal hardware gives an equal
            // list. PhysicalAddress.ToString gives hex digits without separators.
            return new ComparableList(filterNetwork
                .Where(nic => !string.IsNullOrEmpty(nic.GetPhysicalAddress().ToString()) &&
                              nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .OrderBy(nic => nic.Id)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .Distinct());
        }
        catch (NetworkInformationException e)
        {
            Log.Warn("Unable to collect Mac address for device claims: " + e.GetMessage());
        }

        // Reached only when reading the interfaces threw NetworkInformationException, giving an
        // empty list.
        return new ComparableList();
    }

    public static IDictionary<string, string> GetEnvironmentVariableClaims()
    {
        // Title casing follows the current culture, so machines with different cultures can
        // produce different claim names.
        var textInfo = CultureInfo.CurrentCulture.TextInfo;
        // Keys are compared case-sensitively, so names that differ only in letter case are
        // separate claims.
        var claims = new Dictionary<string, string>();
        foreach (var environmentVariableName in Environment.GetEnvironmentVariables().Keys)
        {
            var key = environmentVariableName.ToString();
            // The prefix check is case-sensitive, so evsatix_claim_x is ignored.
            if (key == null || !key.StartsWith(ClaimPrefix))
            {
                continue;
            }

            // Transform string as per Evsatix claim naming convention.
            // Example: claimConnectingUser -> EVSATIX_CLAIM_CONNECTING_USER
            var tmpKey = key[ClaimPrefix.Length..].ToLower().Replace("_", " ");
            // tmpKey is already lower case, so ToTitleCase raises the first letter of every word,
            // and removing the spaces joins the words.
            var title = textInfo.ToTitleCase(tmpKey).Replace(" ", "");
            // Lower-cases only the first character, giving camelCase. Example:
            // EVSATIX_CLAIM_CONNECTING_USER -> "connecting user" -> "ConnectingUser" ->
            // "connectingUser". A name equal to the prefix alone leaves an empty title, and
            // title[0] then throws.
            var claimName = title[0].ToString().ToLower() + title[1..];

            // Two variables that normalise to the same claim name make Add throw. So do
            // EVSATIX_CLAIM_A_B and EVSATIX_CLAIM_AB.
            claims.Add(claimName, Environment.GetEnvironmentVariable(key)!);
        }

        // Values are the raw environment variable text, with no trimming or type conversion.
        return claims;
    }
}
