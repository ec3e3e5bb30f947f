namespace Shared.Client.Logic.Components.AutoUpdate.Types;

/// <summary>
/// Where a client update stands.
/// </summary>
public enum UpdateClientState
{
    None,
    Downloading,
    Complete,
    Error
}
