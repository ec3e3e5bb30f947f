/*
 * Small helpers for printing type names, wrapping a string in a list, and hashing strings the same
 * way on every run.
 */
namespace Shared.Extensions;

public static class StringExtension
{
    public static string PrintClassName(this object? someClass)
    {
        // Gives the runtime type name, or "null".
        return someClass?.GetType().Name ?? "null";
    }

    public static List<string> ToArray(this string? source)
    {
        return source is not null ? [source] : [];
    }

    /// <summary>
    /// Unlike string.GetHashCode, the result does not change between runs. Two hash streams cover
    /// the even and odd characters, stop at the first '\0', and overflow wraps.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        var hash1 = 5381;
        var hash2 = hash1;

        for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
        {
            hash1 = ((hash1 << 5) + hash1) ^ str[i];

            if (i == str.Length - 1 || str[i + 1] == '\0')
                break;
            hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
        }

        return hash1 + (hash2 * 1566083941);
    }
}
