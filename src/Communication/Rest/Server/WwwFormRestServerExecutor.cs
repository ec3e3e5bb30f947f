/*
 * Executor for form-encoded requests.
 */
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http.Server.Interfaces;

namespace Shared.Communication.Rest.Server
{
    public class WwwFormRestServerExecutor : ServerExecutor, IHttpExecutor
    {
        protected override string ContentType => "application/x-www-form-urlencoded";

        public WwwFormRestServerExecutor(IRestServerService service)
        {
            Service = service;
        }

        /// <summary>
        /// Requires an exact, case-sensitive match, so any added parameter such as a charset is
        /// rejected.
        /// </summary>
        protected override bool IsInvalidContentType(string contentType)
        {
            return contentType != ContentType;
        }
    }
}
