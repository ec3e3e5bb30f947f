/*
 * A group with id, name and weight that compares by value on all three.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Profiles;

public class ProfileGrouping(Guid groupId, string groupName, uint weight)
{
    [JsonPropertyName("groupId")]
    public Guid GroupId { get; set; } = groupId;
    [JsonPropertyName("groupName")]
    public string GroupName { get; set; } = groupName;
    [JsonPropertyName("weight")]
    public uint Weight { get; set; } = weight;

    public override bool Equals(object obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        // The exact-type check means a subclass instance never equals a base one.
        return obj.GetType() == GetType() && Equals((ProfileGrouping)obj);
    }

    private bool Equals(ProfileGrouping other)
    {
        return GroupId.Equals(other.GroupId) && GroupName == other.GroupName && Weight == other.Weight;
    }

    public override int GetHashCode()
    {
        // HashCode.Combine is seeded per process, so the value differs between runs.
        return HashCode.Combine(GroupId, GroupName, Weight);
    }

    public static bool operator ==(ProfileGrouping left, ProfileGrouping right)
    {
        // Calls the static object.Equals, which handles nulls and reference identity before
        // reaching the override, so null == null is true.
        return Equals(left, right);
    }

    public static bool operator !=(ProfileGrouping left, ProfileGrouping right)
    {
        return !Equals(left, right);
    }
}
