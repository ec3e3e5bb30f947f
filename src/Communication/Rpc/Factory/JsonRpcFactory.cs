using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using StreamJsonRpc;

namespace Shared.Communication.Rpc.Factory
{
    public static class JsonRpcFactory
    {
        /// <summary>
        /// JSON-RPC, one message a line, over the channel, with the target's methods served. It is
        /// not started: the caller calls StartListening.
        /// </summary>
        public static JsonRpc CreateJsonRpc(ITextMessageCommunication communication, string debugName, object target)
        {
            var stream = communication.AsStream(debugName);
            var handler = new NewLineDelimitedMessageHandlerWrapper(stream, stream, new SystemTextJsonFormatter());
            return new JsonRpc(handler, target)
            {
                ExceptionOptions = ExceptionSettings.UntrustedData,
                TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource(debugName),
            };
        }
    }
}
