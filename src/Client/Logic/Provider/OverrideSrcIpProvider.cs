/*
 * Holds an optional source IP override and raises OnOverrideSrcUpdated only when an assignment
 * actually changes the value.
 */
using System;

namespace Shared.Client.Logic.Provider;

public class OverrideSrcIpProvider
{
    private string? _overrideSrcIp;

    public event Action? OnOverrideSrcUpdated;

    public string? OverrideSrcIp
    {
        get
        {
            return _overrideSrcIp;
        }

        set
        {
            var old = _overrideSrcIp;
            _overrideSrcIp = value;

            // String comparison is by value, so reassigning identical text or null raises nothing.
            if (_overrideSrcIp != old)
            {
                OnOverrideSrcUpdated?.Invoke();
            }
        }
    }
}
