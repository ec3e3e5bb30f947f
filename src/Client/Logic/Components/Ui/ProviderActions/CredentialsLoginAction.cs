/*
 * When the service responds, fills the login from the configuration manager's credentials, turns
 * remember-me on and stored-credential use off, then submits.
 */
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Cryptography;


namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CredentialsLoginAction : AuthenticationLoginAction
{
    public string Username { get; set; }
    public SecureBytes Password { get; set; }

    public override async Task ServiceResponseAsync(IConfiguratorManager configurationManager)
    {
        var credentials = configurationManager.GetCredentials();

        Username = credentials?.Username;
        // Null credentials or a null password leave Username or Password null instead of throwing.
        Password = credentials?.SecurePassword?.Clone();

        RememberMe = true;
        UseStoredCredentials = false;

        await SubmitAsync();
    }
}
