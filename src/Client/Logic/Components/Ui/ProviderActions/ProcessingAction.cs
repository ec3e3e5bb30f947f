using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Base for actions that need to go through result and has processing state.
    /// </summary>
    public abstract class ProcessingAction : Action, IProcessingAction
    {
        public event ProcessingDoneDelegate OnProcessingDone;

        private bool _processing;

        public bool Processing
        {
            get => _processing;
            set
            {
                // Every assignment of false raises OnProcessingDone, even when the value was
                // already false.
                _processing = value;
                if (_processing == false)
                {
                    OnProcessingDone?.Invoke();
                }
            }
        }

        /// <summary>
        /// Base for actions that need to go through result and has processing state.
        /// </summary>
        protected ProcessingAction()
        {
            OnStateChange += HandleStateChanged;
        }

        /// <summary>
        /// Both Success and Error end processing; other states leave the flag as it is.
        /// </summary>
        private void HandleStateChanged(ActionState state)
        {
            switch (state)
            {
                case ActionState.Success:
                case ActionState.Error:
                    Processing = false;
                    break;
            }
        }

        /// <summary>
        /// Submit the current data and start the processing
        /// </summary>
        protected async Task SubmitWithProcessingAsync()
        {
            // The flag is set before submitting, so a result state raised during SubmitAsync can
            // clear it again.
            Processing = true;
            await SubmitAsync().ConfigureAwait(false);
        }
    }
}
