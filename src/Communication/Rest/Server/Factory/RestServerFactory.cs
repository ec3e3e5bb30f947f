/*
 * Creates HTTP servers on a port that route requests to a service, through a JSON or a
 * form-encoded executor. The JSON server always passes true as the last argument, while the form
 * server lets the caller choose it.
 */
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http.Server;
using Shared.Http.Server.Factory;

namespace Shared.Communication.Rest.Server.Factory
{
    public static class RestServerFactory
    {
        public static HttpServer CreateJsonRestServer(int port, IRestServerService service)
        {
            var jsonExecutor = new JsonRestServerExecutor(service);
            return HttpServerFactory.CreateServer(port, jsonExecutor, "JsonRestServer", true);
        }

        public static HttpServer CreateWwwFormRestServer(int port, IRestServerService service, bool reuseAddress)
        {
            var httpFormExecutor = new WwwFormRestServerExecutor(service);
            return HttpServerFactory.CreateServer(port, httpFormExecutor, "WwwFormRestServer", reuseAddress);
        }
    }
}
