/*
 * A named connection profile whose identity is ExtractedId, a hash of controller URL,
 * identity-provider name and group id. The constructor rejects a null URL or provider, the JSON
 * methods round-trip through ProfileJsonContract, and equality, log text and the outgoing contract
 * all use ExtractedId.
 */
using System;
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Client.Url;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Profiles;

public class Profile
{
    public Profile(string name, ControllerUrl controllerUrl, string caFingerprint, IdentityProvider identityProvider, int priority = 0,
        string configuringCollective = null, string nextCaFingerprint = null, ProfileGrouping grouping = null)
        
    {
         
        Name = name;
        Priority = priority;
        // A null URL or provider throws here, so every Profile has both; the JSON and
        // configuration paths reach this check too.
        ControllerUrl = controllerUrl ?? throw new UrlException("Invalid Controller URL.", DisplayMessages.InvalidControllerUrl);
        IdentityProvider = identityProvider ?? throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
        CaFingerprint = caFingerprint;
        NextCaFingerprint = nextCaFingerprint;
        ConfiguringCollective = configuringCollective;
        Grouping = grouping;
    }


    public string Name { get; set; }
    public int Priority { get; set; }
    public ControllerUrl ControllerUrl { get; private set; }
    public IdentityProvider IdentityProvider { get; private set; }
    public string CaFingerprint { get; set; }
    public string NextCaFingerprint { get; set; }
    public string ConfiguringCollective { get; set; }
    public ProfileGrouping Grouping { get; set; }

    /// <summary>
    /// Multiplies by 397 then XORs in each part, wrapping in the default unchecked context: URL
    /// hash 1 and provider hash 2 give 1*397 ^ 2 = 399. Name, priority and fingerprints take no
    /// part, so profiles differing only there share an ID.
    /// </summary>
    public string ExtractedId
    {
        get
        {
            var hash = ControllerUrl.GetHashCode();
            hash = (hash * 397) ^ IdentityProvider.Name.GetStableHashCode();
            hash = Grouping != null ? (hash * 397) ^ Grouping.GroupId.GetHashCode() : hash;
            return hash.ToString();
        }
    }

    /// <summary>
    /// The configuration carries only a provider name, so the resolved provider comes in
    /// separately; NextCaFingerprint starts null.
    /// </summary>
    public Profile(ProfileConfiguration conf, IdentityProvider identityProvider, string configuringCollective) 
        : this(conf.Name, conf.ControllerUrl, conf.CaFingerprint, identityProvider, conf.Priority, configuringCollective, null, conf.Grouping)
    {
    }

    /// <summary>
    /// Changing the URL or provider changes ExtractedId, so the profile then no longer matches its
    /// old ID.
    /// </summary>
    public void UpdateControllerUrl(ControllerUrl controllerUrl)
    {
        ControllerUrl = controllerUrl;
    }

    public void UpdateIdentityProvider(IdentityProvider provider)
    {
        IdentityProvider = provider;
    }

    public static Profile CreateFromJson(string json)
    {
        var profileContract = Serializer.ToObject<ProfileJsonContract>(json);

        // new Uri throws on a null or malformed URL, and a null provider in the JSON fails in the
        // constructor.
        var controllerUrl = new ControllerUrl(new Uri(profileContract.ControllerUrl), profileContract.Spa);
        
        return new Profile(profileContract.Name, controllerUrl, profileContract.CaFingerprint, 
            profileContract.IdentityProvider, profileContract.Priority, 
            profileContract.ConfiguringCollective, profileContract.NextCaFingerprint,
            profileContract.Grouping);
    }

    public string ToJsonString()
    {
        // Stores the URL as text and Spa separately, matching how CreateFromJson rebuilds
        // ControllerUrl.
        var contract = new ProfileJsonContract
        {
            Name = Name,
            Priority = Priority,
            ControllerUrl = ControllerUrl.Url.ToString(),
            Spa = ControllerUrl.Spa,
            IdentityProvider = IdentityProvider,
            CaFingerprint = CaFingerprint,
            ConfiguringCollective = ConfiguringCollective,
            NextCaFingerprint = NextCaFingerprint,
            Grouping = Grouping
        };
        return Serializer.ToJson(contract);
    }

    public class ProfileJsonContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("priority")]
        public int Priority { get; set; }
        [JsonPropertyName("controllerUrl")]
        public string ControllerUrl { get; set; }
        [JsonPropertyName("configuringCollective")]
        public string ConfiguringCollective { get; set; }
        [JsonPropertyName("caFingerprint")]
        public string CaFingerprint { get; set; }
        [JsonPropertyName("spa")]
        public SpaConfig Spa { get; set; }
        [JsonPropertyName("identityProvider")]
        public IdentityProviders.IdentityProvider IdentityProvider { get; set; }
        [JsonPropertyName("nextCaFingerprint")]
        public string NextCaFingerprint { get; set; }
        [JsonPropertyName("grouping")]
        public ProfileGrouping Grouping { get; set; }
    }
    
    public string ToLogString()
    {
        var profile = $"profile: '{Name}' ({ExtractedId})";
        // Grouped profiles add the group name, group id and priority; ungrouped ones log only name
        // and ID.
        return Grouping != null ? $"profile group: '{Grouping.GroupName}' ({Grouping.GroupId}) - {profile} priority: {Priority}" : profile;
    }

    public ProfileOutgoingContract CreateOutgoingContract()
    {
        // The group name, when present, is shown in place of the profile's own name, and only the
        // host of the URL is sent.
        return new ProfileOutgoingContract
        {
            Id = ExtractedId,
            Name = Grouping?.GroupName ?? Name,
            Server = ControllerUrl.Url.Host,
            IdentityProvider = IdentityProvider.Name
        };
    }

    /// <summary>
    /// An overload, not an override of object.Equals, so == and hashed collections still compare by
    /// reference.
    /// </summary>
    public bool Equals(Profile other)
    {
        if (other == null) return false;
        if (ReferenceEquals(this, other)) return true;

        return ExtractedId == other.ExtractedId;
    }
}
