/*
 * Small helpers for collections, exception messages, log text and secure strings. The two
 * ContentEquals overloads compare contents without regard to order. DeviceClaimsToken uses the
 * dictionary overload for equality, and the string overload also counts duplicates.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using System.Security;

namespace Shared.Extensions;

public static class CollectionExtensions
{
    public static string ToArrayString<T>(this IEnumerable<T>? items)
    {
        // Null gives an empty string; items use their ToString, so [1, 2] gives "1, 2".
        return items is null ? "" : string.Join(", ", items);
    }

    public static bool CaseInsensitiveContains(this IEnumerable<string> source, string value)
    {
        return source.Contains(value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same keys, and each value equal to the other's, whatever the order of the entries.
    /// </summary>
    public static bool ContentEquals(this IDictionary<string, object> first, IDictionary<string, object> second)
    {
        // Equal counts plus every key of first being found in second proves both hold the same
        // keys; values compare with object.Equals, so values without an Equals override compare by
        // reference.
        return first.Count == second.Count &&
               first.All(entry => second.TryGetValue(entry.Key, out var value) && Equals(entry.Value, value));
    }

    /// <summary>
    /// The same items as often as each other, whatever their order.
    /// </summary>
    public static bool ContentEquals(this IEnumerable<string> first, IEnumerable<string> second)
    {
        // Counts each item of first, then spends one count for each item of second; for example,
        // [a, a, b] against [a, b, b] fails at the second b, whose count is already 0.
        var counts = new Dictionary<string, int>();
        foreach (var item in first)
            counts[item] = counts.GetValueOrDefault(item) + 1;
        foreach (var item in second)
        {
            if (counts.GetValueOrDefault(item) == 0)
                return false;
            counts[item]--;
        }

        // Any count left above zero means first had items that second lacked.
        return counts.Values.All(count => count == 0);
    }
}

public static class ExceptionExtensions
{
    public static string GetMessage(this Exception e)
    {
        // Nests inner messages recursively, giving "A (B (C))" for three chained exceptions.
        return e.InnerException is null ? e.Message : $"{e.Message} ({e.InnerException.GetMessage()})";
    }
}

public static class LogExtensions
{
    public static string CreateCallerLog(this string debugName, string message, [CallerMemberName] string caller = "")
    {
        // CallerMemberName fills caller with the calling member's name when the argument is left
        // out.
        return $"[{debugName}] {caller}: {message}";
    }
}

public static class SecureStringExtensions
{
    public static SecureString ToSecureString(this string? value)
    {
        var secure = new SecureString();
        // Null gives an empty secure string; MakeReadOnly then stops further changes.
        foreach (var c in value ?? "")
            secure.AppendChar(c);
        secure.MakeReadOnly();
        return secure;
    }

    /// <summary>
    /// The characters of a secure string as plain text; null stays null.
    /// </summary>
    public static string? ToPlainString(this SecureString? value)
    {
        // NetworkCredential's Password reads the secure string's characters out as an ordinary
        // string.
        return value == null ? null : new System.Net.NetworkCredential(string.Empty, value).Password;
    }
}
