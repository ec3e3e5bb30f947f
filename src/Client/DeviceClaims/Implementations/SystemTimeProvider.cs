/*
 * Supplies the real UTC clock through ITimeProvider; TimingMonitor uses it when no provider is
 * passed.
 */
using System;

namespace Shared.Client.DeviceClaims.Implementations;

public class SystemTimeProvider : ITimeProvider
{
    public DateTime UtcNow => DateTime.UtcNow;
}
