/*
 * Executor accepting JSON requests in UTF-8.
 */
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http;
using Shared.Http.Server.Interfaces;

namespace Shared.Communication.Rest.Server
{
    public class JsonRestServerExecutor : ServerExecutor , IHttpExecutor
    {
        protected override string ContentType => "application/json; charset=utf-8";

        public JsonRestServerExecutor(IRestServerService service)
        {
            Service = service;
        }

        /// <summary>
        /// Only the first parameter is checked, case-sensitively, after trimming:
        /// "application/json;charset=utf-8" passes, and "application/json; charset=UTF-8" fails.
        /// </summary>
        protected override bool IsInvalidContentType(string contentType)
        {
            var parts = contentType.Split(';');
            var charset = "charset=utf-8";

            if (parts.Length > 1)
            {
                charset = parts[1].Trim();
            }

            return parts[0] != "application/json" || charset != "charset=utf-8";
        }
    }
}
