/*
 * Wraps System.Text.Json with shared options that match property names regardless of case and also
 * include fields. A read failure becomes a FormatException that names the target type.
 */
using System.Text.Json;

namespace Shared.Utility.Json;

/// <summary>
/// JSON through System.Text.Json; a text that cannot be read throws FormatException.
/// </summary>
public static class Serializer
{
    private static readonly JsonSerializerOptions DefaultOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true
    };

    public static JsonSerializerOptions IndentedJson { get; } = new(DefaultOptions) { WriteIndented = true };

    public static string ToJson(object? value, JsonSerializerOptions? options = null)
    {
        // Serializing by the runtime type writes a derived type's members even when the value is
        // held as a base type; a null value is serialized as object.
        return JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), options ?? DefaultOptions);
    }

    public static T ToObject<T>(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, DefaultOptions)!;
        }
        catch (JsonException e)
        {
            throw new FormatException($"Invalid JSON for {typeof(T).Name}: {e.Message}", e);
        }
    }
}
