/*
 * Turns a password remedy into a provider-specific password prompt and, once the user submits it,
 * checks the entered secret. ConsumeAsync gets a provider handler from Logic for the remedy's
 * provider id, lets it build the prompt and requests that prompt through the base class.
 * ProcessAsync picks the credential, external sign-in, certificate or certificate-PIN path by the
 * action's type. Each path builds an EnterPasswordInfo and passes it to
 * ValidateEnterPasswordAsync, which shows the success check or re-prompts with the error. Only the
 * external path keeps a provider handler in _providerHandler across the asynchronous sign-in, and
 * it releases that handler through CleanUpProviderHandlerAsync.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Extensions;
using static Shared.Extensions.SecureStringExtensions;

namespace Shared.Client.Logic.Components.UserAction;

public class PasswordRemedyHandler : UserActionLifeCycleHandler
{
    /// <summary>
    /// Provider handler kept only while an external (SAML or OIDC) sign-in for a submitted prompt
    /// is running. HandleEnterPasswordExternalResultAsync sets it, and CleanUpProviderHandlerAsync
    /// releases it and sets it back to null.
    /// </summary>
    private ProviderHandler? _providerHandler;
    
    public PasswordRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override async Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is RemedyEnterPassword remedyEnterPassword)
        {
            var providerHandler = Logic.CreateProviderHandler(remedyEnterPassword.RemedyProperties.ProviderId);

            // When Logic has no handler for the provider id, no prompt is requested and the remedy
            // is dropped without any message.
            if (providerHandler is null)
            {
                return;
            }

            var passwordAction = providerHandler.CreateEnterPasswordAction(
                remedyEnterPassword.ActionIdentifier,
                remedyEnterPassword.Message,
                remedyEnterPassword.RemedyProperties,
                remedyEnterPassword.GroupId);

            await RequestActionAsync(passwordAction, props)
                .ConfigureAwait(false);
            
            // Cancelling the prompt releases any provider handler still kept from an external
            // sign-in.
            passwordAction.OnCancelAsync += CleanUpProviderHandlerAsync;
        }
    }

    /// <summary>
    /// Calls CleanUp on the held handler, if there is one, and always clears the field. It returns
    /// a completed task so it fits the OnCancelAsync delegate directly.
    /// </summary>
    public Task CleanUpProviderHandlerAsync()
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called when the user submits an external-provider prompt. A fresh provider handler renews
    /// the token, and the token it gets back becomes the secret to validate.
    /// </summary>
    private async Task HandleEnterPasswordExternalResultAsync(EnterPasswordExternalAction action)
    {
        // CleanUp to avoid triggering OnCancel on the current ProviderHandling action.
        await CleanUpProviderHandlerAsync().ConfigureAwait(false);
        
        // Renew external provider token
        _providerHandler = Logic.CreateProviderHandler(action.RemedyProperties.ProviderId);

        try
        {
            if (_providerHandler is { })
            {
               // The callback runs once the external sign-in completes (at once when the token
               // came without the browser); until then the prompt is shown again below, without an
               // error unless renewal threw.
               Func<Task> onDone = async () =>
               {
                   // Both checks read the field, not a local. If a cancel clears it before the
                   // callback runs, both are false, no switch case matches, and the callback
                   // returns without prompting.
                   var isSamlWithoutToken = _providerHandler?.Provider is SamlProvider { Token: null };
                   var isOidcWithoutTokens = _providerHandler?.Provider is OidcProvider { HasTokens: false };
                   
                   // A SAML provider without a token, or an OIDC provider without tokens, shows an
                   // internal error and re-prompts.
                   if (isSamlWithoutToken || isOidcWithoutTokens)
                   {
                       await CleanUpProviderHandlerAsync().ConfigureAwait(false);
                       action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                       
                       await Logic.RequestNewInputAsync(action)
                           .ConfigureAwait(false);
                       
                       return;
                   }
                   
                   EnterPasswordInfo? passwordInfo = null;
                   // Picks the secret by provider type: SAML passes its Token, OIDC passes its
                   // IdToken. Any other provider type leaves passwordInfo null.
                   switch (_providerHandler?.Provider)
                   {
                       case SamlProvider samlProvider:
                           passwordInfo =
                               EnterPasswordInfo.Saml(action.RemedyProperties, samlProvider.Token);
                           break;
                       case OidcProvider oidcProvider:
                           passwordInfo =
                               EnterPasswordInfo.Oidc(action.RemedyProperties, oidcProvider.IdToken);
                           break;
                   }
                   
                   // Releases the handler before validating, so it does not outlive this sign-in
                   // attempt, whatever the validation outcome.
                   await CleanUpProviderHandlerAsync().ConfigureAwait(false);

                   if (passwordInfo is null)
                   {
                       return;
                   }
                   
                   // Passes true in the slot the base class fills with action.Processing, so the
                   // prompt is shown as busy while validation runs.
                   await Logic.RequestNewInputAsync(action, true)
                       .ConfigureAwait(false);
                   
                   await ValidateEnterPasswordAsync(action, passwordInfo)
                       .ConfigureAwait(false);
               };
               if (await _providerHandler.RenewTokenAsync(onDone).ConfigureAwait(false))
               {
                   await onDone().ConfigureAwait(false);
                   // Returns here to skip the final re-prompt, because onDone has already
                   // re-prompted or validated.
                   return;
               }
            }
        }
        catch (ErrorMessageException e)
        {
            Log.Warn($"SAML token renewal failed '{ e.Message }'");
            // Carries the exception's display message onto the prompt, which is then shown again
            // below.
            action.ErrorMessage = e.ErrorMessage;
        }

        // Also reached when no provider handler could be created; the prompt is then shown again
        // with nothing else done.
        await Logic.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    private async Task HandleEnterPasswordCredentialResultAsync(EnterPasswordCredentialsAction credentialsAction)
    {
        // The password typed by the user is the secret to validate.
        var passwordInfo = EnterPasswordInfo.Credentials(credentialsAction.RemedyProperties,
            credentialsAction.Password);

        await ValidateEnterPasswordAsync(credentialsAction, passwordInfo)
            .ConfigureAwait(false);
    }

    private async Task HandleEnterPasswordCertificateResultAsync(EnterPasswordCertificateAction certificationAction)
    {
        try
        {
            // CreateSignedDataFunction runs before validation, so a signing failure throws here
            // and is caught below without reaching Logic.
            var passwordInfo = EnterPasswordInfo.Certificate(certificationAction.RemedyProperties,
                certificationAction.CreateSignedDataFunction());

            await ValidateEnterPasswordAsync(certificationAction, passwordInfo)
                .ConfigureAwait(false);
        }
        catch (CryptographicCachedPinException e)
        {
            Log.Info($"Failed to authenticate using PIN with reason '{ e.Message }'");
            // A cached-PIN failure shows the fixed invalid-PIN text instead of the exception's own
            // message, then asks for input again.
            certificationAction.ErrorMessage = new ErrorMessage(DisplayMessages.InvalidCertificatePinError);
            await Logic.RequestNewInputAsync(certificationAction).ConfigureAwait(false);
        }
        catch (System.Security.Cryptography.CryptographicException e)
        {
            // Any other cryptographic failure shows the exception message as the prompt's error.
            certificationAction.ErrorMessage = new ErrorMessage(e.Message);
            await Logic.RequestNewInputAsync(certificationAction).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Same flow as the certificate path, except the signing function is built with the PIN the
    /// user just entered.
    /// </summary>
    private async Task HandleEnterPasswordCertificatePinResultAsync(EnterPasswordCertificatePinAction certificationAction)
    {
        try
        {
            var passwordInfo = EnterPasswordInfo.Certificate(certificationAction.RemedyProperties,
                certificationAction.CreateSignedDataFunction(certificationAction.Pin));

            await ValidateEnterPasswordAsync(certificationAction, passwordInfo)
                .ConfigureAwait(false);
        }
        catch (CryptographicCachedPinException e)
        {
            Log.Info($"Failed to authenticate using PIN with reason '{ e.Message }'");
            certificationAction.ErrorMessage = new ErrorMessage(DisplayMessages.InvalidCertificatePinError);
            await Logic.RequestNewInputAsync(certificationAction).ConfigureAwait(false);
        }
        catch (System.Security.Cryptography.CryptographicException e)
        {
            certificationAction.ErrorMessage = new ErrorMessage(e.Message);
            await Logic.RequestNewInputAsync(certificationAction).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Logic checks the secret synchronously. On success the check mark is shown and the action is
    /// removed about two seconds later; on failure the returned error is set on the action and it
    /// is prompted again.
    /// </summary>
    private async Task ValidateEnterPasswordAsync(IUserAction enterPasswordAction,
        EnterPasswordInfo enterPasswordInfo)
    {
        if (Logic.ValidateEnterPassword(enterPasswordInfo, out var errorMessage))
        {
            await ShowSuccessfulFeedbackAsync(enterPasswordAction).ConfigureAwait(false);
        }
        else
        {
            enterPasswordAction.ErrorMessage = errorMessage;
            await Logic.RequestNewInputAsync(enterPasswordAction).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The four type checks are separate ifs. An action that matches none of them is ignored.
    /// </summary>
    public override async Task ProcessAsync(IUserAction action)
    {        
        if (action is EnterPasswordCredentialsAction credentialsAction)
        {
            await HandleEnterPasswordCredentialResultAsync(credentialsAction).ConfigureAwait(false);
        }
        
        if (action is EnterPasswordExternalAction externalAction)
        {
            await HandleEnterPasswordExternalResultAsync(externalAction).ConfigureAwait(false);
        }

        if (action is EnterPasswordCertificateAction certificationAction)
        {
            await HandleEnterPasswordCertificateResultAsync(certificationAction).ConfigureAwait(false);
        }

        if (action is EnterPasswordCertificatePinAction certificatePinAction)
        {
            await HandleEnterPasswordCertificatePinResultAsync(certificatePinAction).ConfigureAwait(false);
        }
    }
}
