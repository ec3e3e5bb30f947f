using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// Downloads a new client version when the controller names one, and starts its installation.
/// </summary>
public interface IVersionUpdateLogic
{
    event Func<UpdateClientResult, Task> UpdateStateChangedAsync;
    Task<bool> TriggerVersionUpdateAsync(string url, bool forceUpdate);
    bool HasPendingVersionUpdate();
    Task<(bool success, ErrorMessage error)> StartUpdatingAsync();
}
