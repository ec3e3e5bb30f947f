/*
 * Shapes the JSON answer to a UI request: a success flag plus either a user-facing message or a
 * result, with a set of shared ready-made answers.
 */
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

        /// <summary>
        /// Left out of the JSON when null, as Result is, so an error result carries no result key.
        /// </summary>
        [JsonPropertyName("message")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Message { get; init; }

        [JsonPropertyName("result")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public object Result { get; init; }

        /// <summary>
        /// Success stays true even for a null result; the result key is then omitted.
        /// </summary>
        public static EmpowerJsonRpcResult CreateResult(object result) => new() { Success = true, Result = result };

        public static EmpowerJsonRpcResult CreateErrorWithCustomMessage(string message) => new() { Success = false, Message = message };
    }

    /// <summary>
    /// Shared instances handed back as-is to every caller; their init-only properties keep them
    /// from being changed after creation.
    /// </summary>
    public static class EmpowerJsonRpcReturnCodes
    {
        /// <summary>
        /// Serializes as {"success":true} alone. The incoming logic also returns it when a
        /// request's logic yields null.
        /// </summary>
        public static readonly EmpowerJsonRpcResult GeneralSuccess = new() { Success = true };
        public static readonly EmpowerJsonRpcResult UserActionNotFound = EmpowerJsonRpcResult.CreateErrorWithCustomMessage("No pending user action has this id.");
        public static readonly EmpowerJsonRpcResult NoLoginAction = EmpowerJsonRpcResult.CreateErrorWithCustomMessage("No sign-in of this kind is pending.");
        public static readonly EmpowerJsonRpcResult NotSupported = EmpowerJsonRpcResult.CreateErrorWithCustomMessage("Not supported by this client.");
        public static readonly EmpowerJsonRpcResult Disposed = EmpowerJsonRpcResult.CreateErrorWithCustomMessage("The UI connection is closed.");
    }
}
