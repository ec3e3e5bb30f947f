using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Shared.Client.App.Interfaces;

namespace Shared.Client.DeviceClaims.Implementations;

/// <summary>
/// Starts a ".sh" device script with /bin/sh, the arguments passed on as they came.
/// </summary>
public class ShellScriptExtensionHandler : ScriptExtensionHandler
{
    public ShellScriptExtensionHandler() : base(".sh")
    {
    }

    public override ProcessStartInfo CreateProcessInfo(string filePath, string args)
    {
        return new ProcessStartInfo("/bin/sh", $"\"{filePath}\" {args}".TrimEnd());
    }
}

/// <summary>
/// Device scripts on Linux: shell scripts through /bin/sh; a saved script is made executable by
/// its owner only, so one with another extension can be started directly.
/// </summary>
public class LinuxDeviceScriptHandler : DeviceScriptHandler
{
    public LinuxDeviceScriptHandler(ISettingsManager settingsManager, List<ScriptExtensionHandler> extensionHandlers = null)
        : base(settingsManager, extensionHandlers ?? new List<ScriptExtensionHandler> { new ShellScriptExtensionHandler() })
    {
    }

    protected override void SetFilePermissions(string filePath)
    {
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
}
