using System;

namespace Shared.Client.DeviceClaims.Implementations;

/// <summary>
/// The source of the current UTC time.
/// </summary>
public interface ITimeProvider
{
    DateTime UtcNow { get; }
}
