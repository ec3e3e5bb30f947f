using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc
{
    /// <summary>
    /// Answer to a UI request: success with an optional result, or failure with a message for the
    /// user.
    /// </summary>
    public class EmpowerJsonRpcResult
    {
        [JsonPropertyName("success")]
        public bool Success { get; init; }

        [JsonPropertyName("message")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Message { get; init; }

        [JsonPropertyName("result")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public object Result { get; init; }

        public static EmpowerJsonRpcResult CreateResult(object result) => new() { Success = true, Result = result };

        public static EmpowerJsonRpcResult CreateErrorWithCustomMessage(string message) => new() { Success = false, Message = message };
    }

    public static class EmpowerJsonRpcReturnCodes
    {
        public static readonly EmpowerJsonRpcResult GeneralSuccess = new() { Success = true };
    }
}
