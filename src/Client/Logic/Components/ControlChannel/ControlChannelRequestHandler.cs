/*
 * Tracks one control channel request. CreateRequest hands out the callback that records the
 * outcome, and the getters report that outcome when a later tick reads them.
 */
using System;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// Holds the outcome of one control channel request once its callback has run.
    /// </summary>
    public class ControlChannelRequestHandler : IControlChannelRequestHandler
    {
        private readonly string _debugName;

        public ControlChannelRequestHandler(string debugName)
        {
            _debugName = debugName;
        }

        public bool IsCompleted { get; private set; }
        public bool Succeeded { get; private set; }
        public Exception? Error { get; private set; }

        public Action<AsyncRequestResult<bool>, string> CreateRequest()
        {
            // Error and Succeeded are written before IsCompleted. A result carrying an error still
            // marks the request completed, with Succeeded taken from Result.
            return (result, method) =>
            {
                Error = result.Error;
                Succeeded = result.Result;
                IsCompleted = true;
                Log.Debug(_debugName.CreateCallerLog($"Request '{method}' result '{result.Result}'."));
            };
        }
    }
}
