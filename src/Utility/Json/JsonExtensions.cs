namespace Shared.Utility.Json;

/// <summary>
/// Serializer calls written on the value.
/// </summary>
public static class JsonExtensions
{
    public static string ToJson(this object? value)
    {
        return Serializer.ToJson(value);
    }

    /// <summary>
    /// Reads a JSON array; a FormatException for bad JSON.
    /// </summary>
    public static List<T> ToArray<T>(this string json)
    {
        return Serializer.ToObject<List<T>>(json);
    }
}
