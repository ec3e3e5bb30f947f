/*
 * Carries an update state to UpdateStateChangedAsync handlers; a finished download also carries
 * the action that installs it.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public class UpdateClientResult
{
    public UpdateClientState State { get; }
    public Func<Task<(bool success, ErrorMessage error)>> StartUpdateActionAsync { get; }
    public string UpdateLink { get; }
    public bool IsUpgradableGnomeSoftware { get; }

    /// <summary>
    /// Always means Complete; the action is what a handler calls to install the update.
    /// </summary>
    public UpdateClientResult(Func<Task<(bool success, ErrorMessage error)>> startUpdatingAsync, string updateLink, bool isUpgradableGnomeSoftware = false)
    {
        State = UpdateClientState.Complete;
        StartUpdateActionAsync = startUpdatingAsync;
        UpdateLink = updateLink;
        IsUpgradableGnomeSoftware = isUpgradableGnomeSoftware;
    }
    /// <summary>
    /// For any other state; the action and link stay null and the flag stays false.
    /// </summary>
    public UpdateClientResult(UpdateClientState state)
    {
        State = state;
    }
}
