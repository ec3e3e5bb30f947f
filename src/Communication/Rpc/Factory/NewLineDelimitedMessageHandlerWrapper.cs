using StreamJsonRpc;

namespace Shared.Communication.Rpc.Factory
{
    /// <summary>
    /// StreamJsonRpc's one-message-a-line handler over a writer and a reader stream.
    /// </summary>
    public class NewLineDelimitedMessageHandlerWrapper : NewLineDelimitedMessageHandler
    {
        public NewLineDelimitedMessageHandlerWrapper(System.IO.Stream writer, System.IO.Stream reader, IJsonRpcMessageTextFormatter formatter)
            : base(writer, reader, formatter)
        {
        }
    }
}
