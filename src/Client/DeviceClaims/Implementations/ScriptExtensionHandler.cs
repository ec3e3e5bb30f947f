/*
 * Base for handlers that build the ProcessStartInfo used to run scripts with one file extension.
 */
using System.Diagnostics;

namespace Shared.Client.DeviceClaims.Implementations;

public abstract class ScriptExtensionHandler
{
    public readonly string Extension;

    public abstract ProcessStartInfo CreateProcessInfo(string filePath, string args);

    protected ScriptExtensionHandler(string extension)
    {
        Extension = extension;
    }
}
