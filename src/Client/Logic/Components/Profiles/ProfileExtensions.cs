using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// Reading stored profiles without failing on one that cannot be read, and the comparisons used
/// when profiles are stored and sessions reloaded.
/// </summary>
public static class ProfileExtensions
{
    /// <summary>
    /// The profile stored as this JSON, or null when there is none or it cannot be read.
    /// </summary>
    public static Profile? ToProfileSafe(this string? json)
    {
        if (json == null)
        {
            return null;
        }

        try
        {
            return Profile.CreateFromJson(json);
        }
        catch (Exception e)
        {
            Log.Warn($"Failed to read a stored profile: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// The profiles stored as these JSON texts, leaving out those that cannot be read.
    /// </summary>
    public static List<Profile> ToProfilesSafe(this IEnumerable<string> jsons)
    {
        return jsons.Select(json => json.ToProfileSafe()).Where(profile => profile != null).ToList();
    }

    /// <summary>
    /// Gives the profile a name that none of the other profiles has, by adding " (2)", " (3)" ...
    /// A stored profile with the same id is the same profile and does not count.
    /// </summary>
    public static void RenameIfExists(this Profile profile, List<Profile> profiles)
    {
        var names = profiles.Where(other => other.ExtractedId != profile.ExtractedId)
            .Select(other => other.Name)
            .ToHashSet(StringComparer.InvariantCultureIgnoreCase);
        var name = profile.Name;
        for (var number = 2; names.Contains(name); number++)
        {
            name = $"{profile.Name} ({number})";
        }

        profile.Name = name;
    }

    /// <summary>
    /// True when the session of this profile has to be built again for the other one: the way to
    /// reach the controller (address, SPA) or the identity provider changed.
    /// </summary>
    public static bool SessionNeedsReload(this Profile profile, Profile other)
    {
        return !Equals(profile.ControllerUrl, other.ControllerUrl) ||
               profile.ControllerUrl.Spa?.Name != other.ControllerUrl.Spa?.Name ||
               profile.ControllerUrl.Spa?.Key != other.ControllerUrl.Spa?.Key ||
               profile.IdentityProvider.GetType() != other.IdentityProvider.GetType() ||
               profile.IdentityProvider.Name != other.IdentityProvider.Name ||
               profile.IdentityProvider.Id != other.IdentityProvider.Id;
    }
}
