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
    /// Gives the profile a name that none of the other profiles has.
    /// </summary>
    public static void RenameIfExists(this Profile profile, List<Profile> profiles)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    /// <summary>
    /// True when the session of this profile has to be built again for the other one.
    /// </summary>
    public static bool SessionNeedsReload(this Profile profile, Profile other)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }
}
