/*
 * Base for REST executors that validates the content type and asks the service whether the path is
 * allowed. It builds a method name from verb and path, runs Service.Execute and maps the result to
 * an HTTP response. Subclasses must set Service and define the accepted content type.
 */
using System.Threading.Tasks;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Utility.Json;

namespace Shared.Communication.Rest.Server
{
    public abstract class ServerExecutor
    {
        protected IRestServerService Service;

        protected abstract string ContentType { get; }

        protected abstract bool IsInvalidContentType(string contentType);

        public async Task<HttpResponse> Execute(HttpRequest request)
        {
            // A request without a Content-Type header is treated as the subclass's own type and so
            // passes validation.
            var requestContentType = ContentType;

            if (request?.Headers == null)
            {
                return null;
            }

            if (request.Headers.Exists("Content-Type"))
            {
                requestContentType = request.Headers.GetString("Content-Type");
            }

            if (IsInvalidContentType(requestContentType))
            {
                var errorMessage = "Illegal content-type: " + requestContentType;
                Log.Warn(errorMessage);
                // A wrong content type is answered with 500 and an empty body, not 415.
                return CreateJSONResponse(new HttpResponseCode(500), "Internal Server Error",
                    string.Empty);
            }

            // Combines the lowercased verb and the path minus its first character: GET /status
            // becomes "get_status", and /a/b becomes "get_a/b".
            var restMethod = MethodConverter.MethodToString(request.Method).ToLower() +
                             "_" + request.Path.Uri[1..];

            if (!Service.PathIsAllowed(request.Path))
                return new HttpResponse(CreateHeaders("application/text"), new HttpResponseCode(404), "Not Found",
                    "Not Found", "HTTP/1.1");

            Log.Debug("Executing " + restMethod);
            var serviceObject = await Service.Execute(restMethod, request);

            // A service can return a complete HttpResponse to bypass JSON serialization.
            if (serviceObject is HttpResponse response)
            {
                return response;
            }

            var responseJson = Serializer.ToJson(serviceObject);

            // Null and empty strings give a null body, which the check below turns into 204.
            if (serviceObject == null || serviceObject is string text && string.IsNullOrEmpty(text))
            {
                responseJson = null;
            }

            var responseCode = new HttpResponseCode(200);

            if (string.IsNullOrEmpty(responseJson))
            {
                responseCode = new HttpResponseCode(204);
            }

            // The reason text stays "OK" for 204 too.
            return CreateJSONResponse(responseCode, "OK", responseJson);
        }

        private static HttpResponse CreateJSONResponse(HttpResponseCode code, string codeText, string jsonBody)
        {
            return new HttpResponse(CreateHeaders("application/json"), code, codeText,
                jsonBody, "HTTP/1.1");
        }

        private static HttpHeaderDictionary CreateHeaders(string mimeType)
        {
            var headers = new HttpHeaderDictionary();
            headers.Add("Content-Type", mimeType);
            return headers;
        }
    }
}
