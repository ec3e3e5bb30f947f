using Shared.Http.Server.Interfaces;

namespace Shared.Http.Server.Factory
{
    public static class HttpServerFactory
    {
        /// <summary>
        /// The server is started before it is returned.
        /// </summary>
        public static HttpServer CreateServer(int port, IHttpExecutor executor, string debugName, bool reuseAddress)
        {
            var server = new HttpServer(port, executor, debugName, reuseAddress);
            server.Start();
            return server;
        }
    }
}
