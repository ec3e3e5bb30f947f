/*
 * Runs one token renewal at a time, keeping the provider handler, the renewal prompt and the
 * requester's done callback in fields for that renewal. ConsumeAsync sets these up and submits the
 * prompt at once for auto-auth handlers. ProcessAsync writes the entered password or PIN into the
 * provider, or runs the external sign-in, and then invokes done. TokenRenewalResultAsync then
 * either shows success and clears the state, or re-prompts with the error and keeps the state. A
 * cancel clears the same state.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Drives a single token renewal at a time; a renewal that arrives while another is pending is
/// ignored, one that arrives after the prompt was cancelled is prompted for again.
/// </summary>
public class RenewTokenHandler : UserActionLifeCycleHandler
{
    /// <summary>
    /// Handler from Logic for the current renewal; CleanUpProviderHandler releases it.
    /// </summary>
    private ProviderHandler? _providerHandler;
    /// <summary>
    /// Requester's callback, invoked once the new secret is in place.
    /// </summary>
    private System.Action? _done;

    /// <summary>
    /// Non-null while a renewal is pending; ConsumeAsync checks it to reject overlapping requests.
    /// </summary>
    private RenewUserAction? _renewUserAction;

    public RenewTokenHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }
    
    public override async Task ConsumeAsync(IConsumable action,
        ConsumableProperties? props)
    {
        if (action is not TokenRenewalConsumable tokenRenewalConsumable || _renewUserAction != null)
        {
            return;
        }

        _done = tokenRenewalConsumable.Done;
        
        _providerHandler = Logic.CreateProviderHandler(Guid.Empty);

        // _done is already stored at this point, but _renewUserAction stays null, so the next
        // renewal request is still accepted.
        if (_providerHandler is null)
        {
            return;
        }
        
        _renewUserAction = _providerHandler.CreateRenewAction();
        
        await RequestActionAsync(_renewUserAction, props)
            .ConfigureAwait(false);

        // A cancelled prompt ends this renewal, so the next one is taken up again.
        _renewUserAction.OnCancelAsync += () =>
        {
            _renewUserAction = null;
            _done = null;
            CleanUpProviderHandler();
            return Task.CompletedTask;
        };
        
        // Auto-auth handlers submit the prompt straight away instead of waiting for user input.
        if (_providerHandler is IAutoAuth { AutoAuth: true })
        {
            await _renewUserAction.SubmitAsync()
                .ConfigureAwait(false);
        }
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        if (action is not RenewUserAction)
        {
            return;
        }
        
        switch (action)
        {
            case RenewCredentialsAction credentialsAction:
                // If the provider is not a CredentialProvider, nothing is written, but done is
                // still invoked below.
                if (_providerHandler.Provider is CredentialProvider credentialProvider)
                {
                    // Keeps the stored username and replaces only the password.
                    credentialProvider.Credentials = 
                        new Credentials(credentialProvider.Credentials.Username,
                            credentialsAction.Password);
                }

                break;
            case RenewCertificatePinAction certificatePinAction:
                if (_providerHandler.Provider is CertificateProvider certificateProvider)
                {
                    // The PIN is stored as a SecureString for the provider to use during renewal.
                    certificateProvider.RenewalPin = certificatePinAction.Pin.ToSecureString();
                }

                break;
            case RenewSamlTokenAction or RenewOidcTokenAction:
                await HandleExternalAsync(action)
                    .ConfigureAwait(false);
                
                return;
        }
        
        // Tells the requester the new secret is set. The renewal state stays until
        // TokenRenewalResultAsync succeeds or the prompt is cancelled.
        _done!();
    }

    private async Task HandleExternalAsync(IUserAction action)
    {
        Func<Task> onDone = async () =>
            {
                _providerHandler?.CleanUp();
                // Shows the prompt again as busy before done fires, while the result is awaited.
                await Logic.RequestNewInputAsync(_renewUserAction!, true)
                    .ConfigureAwait(false);

                _done!();
            };
        if (await _providerHandler!.RenewTokenAsync(onDone).ConfigureAwait(false))
        {
            await onDone().ConfigureAwait(false);
            return;
        }
        
        // Shown again while the external sign-in runs; the callback above fires done once it
        // completes (at once, above, when the token came without the browser).
        await Logic.RequestNewInputAsync(action)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Does nothing when no renewal is pending, for example after a cancel. On error, the handler
    /// and done callback are kept, so a resubmission can run ProcessAsync and call done again.
    /// </summary>
    public async Task TokenRenewalResultAsync(ErrorMessage? errorMessage)
    {
        if (_renewUserAction != null)
        {
            if (errorMessage is null)
            {
                await ShowSuccessfulFeedbackAsync(_renewUserAction).ConfigureAwait(false);
                _renewUserAction = null;
                _done = null;
                CleanUpProviderHandler();
            }
            else
            {
                _renewUserAction.ErrorMessage = errorMessage;
                await Logic.RequestNewInputAsync(_renewUserAction)
                    .ConfigureAwait(false);
            }
        }
    }

    public void CleanUpProviderHandler()
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
    }
}
