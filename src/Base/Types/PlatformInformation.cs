/*
 * Returns the runtime's description of the operating system it runs on.
 */
using System.Runtime.InteropServices;

namespace Shared.Base.Types;

public static class PlatformInformation
{
    public static string PrintOs() => RuntimeInformation.OSDescription;
}
