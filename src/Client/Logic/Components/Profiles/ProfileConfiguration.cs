/*
 * Profile settings read from a ProfileContract, with the priority supplied by the caller and the
 * SPA name and key folded into ControllerUrl.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Profiles;

public class ProfileConfiguration
{
    public string Name { get; }
    public int Priority { get; }
    public ControllerUrl ControllerUrl { get; }
    public string IdentityProviderName { get; }
    public string CaFingerprint { get; }
    public ProfileGrouping Grouping { get; }

    public ProfileConfiguration(ProfileContract profile, int priority)
    {
        Name = profile.Name;
        Priority = priority;
        ControllerUrl = new ControllerUrl(new Uri(profile.ControllerUrl), new SpaConfig { Name = profile.SpaName, Key = profile.SpaKey });
        IdentityProviderName = profile.IdentityProviderName;
        CaFingerprint = profile.CaFingerprint;
        Grouping = profile.Grouping;
    }

    /// <summary>
    /// Same formula as Profile.ExtractedId but over the provider name string, so the two must
    /// change together for IsSameProfileAs to match a saved Profile.
    /// </summary>
    public string ExtractedId
    {
        get
        {
            var hash = ControllerUrl.GetHashCode();
            hash = (hash * 397) ^ IdentityProviderName.GetStableHashCode();
            hash = Grouping != null ? (hash * 397) ^ Grouping.GroupId.GetHashCode() : hash;
            return hash.ToString();
        }
    }

    public bool IsSameProfileAs(Profile other)
    {
        // Null never matches; otherwise only the IDs are compared, so name and priority may
        // differ.
        if (other == null) return false;

        return ExtractedId == other.ExtractedId;
    }

    public string ToLogString() => $"'{Name}' ({ExtractedId}) priority: {Priority}";
}
