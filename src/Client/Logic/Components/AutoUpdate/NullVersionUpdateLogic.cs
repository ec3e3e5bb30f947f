/*
 * Update logic that never updates: triggering returns false, no update is ever pending, and
 * starting one reports failure with no error message.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate;

public class NullVersionUpdateLogic : IVersionUpdateLogic
{
    public event Func<UpdateClientResult, Task> UpdateStateChangedAsync;
    public Task<bool> TriggerVersionUpdateAsync(string url, bool forceUpdate) => Task.FromResult(false);

    public bool HasPendingVersionUpdate() => false;

    public Task<(bool success, ErrorMessage error)> StartUpdatingAsync() => Task.FromResult<(bool success, ErrorMessage error)>((false, null));
}
