using Shared.Http;

namespace Shared.Communication.Rest.Server.Factory.Interfaces
{
    /// <summary>
    /// The service behind a local REST server.
    /// </summary>
    public interface IRestServerService
    {
        bool PathIsAllowed(HttpUri path);

        /// <summary>
        /// restMethod is the verb and the path, e.g. "get_callback". An HttpResponse is sent as it
        /// is, null or "" as 204, anything else as JSON with 200.
        /// </summary>
        Task<object?> Execute(string restMethod, HttpRequest request);
    }
}
