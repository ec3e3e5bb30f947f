/*
 * Contracts for the actions a session shows the user. IAction holds the state, groups and error,
 * and the async events that Action implements. IProcessingAction adds a busy flag. IUserAction
 * adds the prompt fields that UserAction implements, and ILoginAction adds login-form behaviour.
 * IAuthenticationsAction stands apart and is only reached by a type check.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public interface IAction
    {
        List<string> GroupIds { get; }
        /// <summary>
        /// In Action this changes only through SetState, which raises OnStateChange and then
        /// OnStateUpdated.
        /// </summary>
        ActionState State { get; }
        ErrorMessage ErrorMessage { get; set; }

        event ActionStateChangedDelegate OnStateChange;
        event System.Action OnStateUpdated;
        event Func<Task> OnUserInputAsync;
        event Func<Task> OnCancelAsync;
        event Func<Task> OnActivateAsync;
        event Func<Task> OnDeactivateAsync;

        void RemoveErrorMessage();
        Task WaitForUserInputAsync();
        /// <summary>
        /// Action sets UserInputReceived before it runs the OnUserInputAsync handlers, so those
        /// handlers already see the new state.
        /// </summary>
        Task SubmitAsync();
        Task FinishAsync();
        Task CancelAsync();
        Task ActivateAsync();
        Task DeactivateAsync();
    }

    public interface IProcessingAction
    {
        bool Processing { get; set; }
        event ProcessingDoneDelegate OnProcessingDone;
    }

    public interface IUserAction : IAction, IProcessingAction
    {
        /// <summary>
        /// GetUserActionFromId resolves actions by this value. Actions built on a FixedId constant
        /// share one id for their kind.
        /// </summary>
        string Id { get; }
        string Message { get; set; }
        string TextNegative { get; }
        bool Cancelable { get; }
        /// <summary>
        /// Each concrete class returns a constant tag, for example "otp" or "reason".
        /// </summary>
        string Type { get; }
        string Source { get; set; }
        bool ShowFullscreen { get; set; }
        bool Dismissable { get; set; }
        bool NotSupported { get; set; }
        bool Prioritized { get; set; }
        bool ShowSuccessfulCheck { get; set; }
    }

    public interface ILoginAction : IAction, IProcessingAction
    {
        ErrorMessage LogoutErrorMessage { get; set; }
        bool GoToLogin { get; }
        bool Authenticating { get; set; }

        Task SubmitWithLinksAsync(bool goToLogin = false);
        Task ServiceResponseAsync(IConfiguratorManager configurationManager);
        Task PlapResponseAsync(IConfiguratorManager configurationManager);
    }

    /// <summary>
    /// This does not extend ILoginAction. SetAutoLoginOngoingIfApplicable casts a login action to
    /// it and skips any action that lacks it.
    /// </summary>
    public interface IAuthenticationsAction
    {
        bool RememberMe { get; set; }
        bool UseStoredCredentials { get; set; }
        bool AutoLoginOngoing { get; set; }
    }
}
