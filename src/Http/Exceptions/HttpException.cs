/*
 * Exception types for responses whose status code is not 2xx. Each subclass fixes one status code
 * and passes it, with the message and the response body, to the base class. Callers can catch one
 * specific code, or catch HttpException and read StatusCode. HttpConnection.Request picks the
 * subclass by status code, and any other code it does not list gets the base class.
 */
namespace Shared.Http.Exceptions
{
    /// <summary>
    /// A response whose status code is not 2xx, with that code and the response body.
    /// </summary>
    public class HttpException : Exception
    {
        /// <summary>
        /// The message becomes Exception.Message, while Body keeps the server's response text so a
        /// handler can inspect it.
        /// </summary>
        public HttpException(int statusCode, string message, string body) : base(message)
        {
            StatusCode = statusCode;
            Body = body;
        }

        public int StatusCode { get; }
        public string Body { get; }
    }

    public class HttpSeeOtherException : HttpException
    {
        /// <summary>
        /// 303 is thrown rather than followed, because HttpConnection does not follow redirects.
        /// </summary>
        public HttpSeeOtherException(string message, string body) : base(303, message, body) { }
    }

    public class HttpUnauthorizedException : HttpException
    {
        public HttpUnauthorizedException(string message, string body) : base(401, message, body) { }
    }

    /// <summary>
    /// 402: the user licence limit is reached.
    /// </summary>
    public class HttpLicenseException : HttpException
    {
        public HttpLicenseException(string message, string body) : base(402, message, body) { }
    }

    public class HttpNotFoundException : HttpException
    {
        public HttpNotFoundException(string message, string body) : base(404, message, body) { }
    }

    public class HttpNotAcceptableException : HttpException
    {
        public HttpNotAcceptableException(string message, string body) : base(406, message, body) { }
    }

    public class HttpPreconditionFailedException : HttpException
    {
        public HttpPreconditionFailedException(string message, string body) : base(412, message, body) { }
    }

    public class HttpInternalServerError : HttpException
    {
        /// <summary>
        /// Only exactly 500 maps here; other 5xx codes become a plain HttpException.
        /// </summary>
        public HttpInternalServerError(string message, string body) : base(500, message, body) { }
    }
}
