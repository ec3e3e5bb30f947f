namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// What the controller logic reads of the session's site status.
/// </summary>
public interface ISiteStatusProvider
{
    bool Suspended { get; }
}
