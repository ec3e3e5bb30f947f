namespace Shared.Http.Server.Interfaces
{
    /// <summary>
    /// Answers one request; null means the request could not be handled.
    /// </summary>
    public interface IHttpExecutor
    {
        Task<HttpResponse> Execute(HttpRequest request);
    }
}
