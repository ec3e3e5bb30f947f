/*
 * Base for login actions. Submitting records the go-to-login flag and then runs the processing
 * submit, and Authenticating reads and writes the Processing flag. Both response entry points lead
 * to ServiceResponseAsync, which throws unless a subclass overrides it.
 */
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class LoginAction : ProcessingAction, ILoginAction
{
    public bool GoToLogin { get; private set; }
    public ErrorMessage LogoutErrorMessage { get; set; }
    public bool Authenticating { get => Processing; set => Processing = value; }

    public async Task SubmitWithLinksAsync(bool goToLogin = false)
    {
        GoToLogin = goToLogin;
        await SubmitWithProcessingAsync().ConfigureAwait(false);
    }

    public Task PlapResponseAsync(IConfiguratorManager configurationManager)
    {
        return ServiceResponseAsync(configurationManager);
    }

    public virtual Task ServiceResponseAsync(IConfiguratorManager configurationManager)
    {
        throw new ProviderNotSupportedException("Identity provider is not supported");
    }
}
