/*
 * Wraps a version string and finds the running program's version, preferring the informational
 * version text over the numeric assembly version.
 */
using System.Reflection;

namespace Shared.Utility.Version;

/// <summary>
/// The running program's version, from the entry assembly's informational version.
/// </summary>
public class ApplicationVersion(string version)
{
    public string Version { get; } = version;

    public static ApplicationVersion? Current()
    {
        // GetEntryAssembly gives null when called from unmanaged code, so this library's own
        // assembly is read instead.
        var assembly = Assembly.GetEntryAssembly() ?? typeof(ApplicationVersion).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? assembly.GetName().Version?.ToString();
        // Null only when the assembly carries neither an informational version nor an assembly
        // version.
        return version is null ? null : new ApplicationVersion(version);
    }
}
