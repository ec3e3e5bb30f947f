using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public enum ActionState
    {
        Idle,
        WaitingForUserInput,
        UserInputReceived,
        Success,
        Error,
        Done
    }

    public delegate void ProcessingDoneDelegate();
    public delegate void ActionStateChangedDelegate(ActionState state);

    /// <summary>
    /// Base of every action shown to the user: its state, its groups, its error and the events
    /// its handlers listen to.
    /// </summary>
    public abstract class Action : IAction
    {
        public List<string> GroupIds { get; } = new();
        public ActionState State { get; protected set; }
        public ErrorMessage ErrorMessage { get; set; }

        public event ActionStateChangedDelegate OnStateChange;
        public event System.Action OnStateUpdated;
        public event Func<Task> OnUserInputAsync;
        public event Func<Task> OnCancelAsync;
        public event Func<Task> OnActivateAsync;
        public event Func<Task> OnDeactivateAsync;

        protected Action()
        {
        }

        public virtual void RemoveErrorMessage()
        {
            ErrorMessage = null;
        }

        /// <summary>
        /// Shows the action as waiting for the user; it does not block until the answer comes.
        /// </summary>
        public Task WaitForUserInputAsync()
        {
            SetState(ActionState.WaitingForUserInput);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The user's answer is in: the state moves on and the handlers of the input run.
        /// </summary>
        public Task SubmitAsync()
        {
            SetState(ActionState.UserInputReceived);
            return AsyncEvent.InvokeAsync(OnUserInputAsync);
        }

        public Task FinishAsync()
        {
            SetState(ActionState.Done);
            return Task.CompletedTask;
        }

        protected void SetState(ActionState state)
        {
            State = state;
            OnStateChange?.Invoke(state);
            OnStateUpdated?.Invoke();
        }

        public Task CancelAsync() => AsyncEvent.InvokeAsync(OnCancelAsync);

        public Task ActivateAsync() => AsyncEvent.InvokeAsync(OnActivateAsync);

        public Task DeactivateAsync() => AsyncEvent.InvokeAsync(OnDeactivateAsync);

        /// <summary>
        /// Drops every handler of the four async events.
        /// </summary>
        public void ResetEvents()
        {
            OnUserInputAsync = null;
            OnCancelAsync = null;
            OnActivateAsync = null;
            OnDeactivateAsync = null;
        }
    }
}
