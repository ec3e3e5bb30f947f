namespace Shared.Communication.Rpc
{
    /// <summary>
    /// The error object of a JSON-RPC error response.
    /// </summary>
    public class RpcError
    {
        public RpcError(int code, string message, object? data = null)
        {
            Code = code;
            Message = message;
            Data = data;
        }

        public int Code { get; }
        public string Message { get; }
        public object? Data { get; }
    }

    /// <summary>
    /// A JSON-RPC call that the remote end answered with an error.
    /// </summary>
    public class RpcException : Exception
    {
        public RpcException(RpcError rpcError, Exception? innerException = null)
            : base(rpcError.Message, innerException)
        {
            RpcError = rpcError;
        }

        public RpcError RpcError { get; }
    }
}
