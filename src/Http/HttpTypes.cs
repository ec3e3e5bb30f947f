/*
 * Small immutable wrappers for HTTP values, plus request and response records, used by
 * HttpConnection and HttpServer. Most wrappers return their raw string from ToString, which is
 * what gets written onto the wire. HttpUri also splits its target into path and query, and
 * MethodConverter converts between HttpMethod and its text.
 */
using Shared.Http.Header;

namespace Shared.Http
{
    public class HttpHostname
    {
        public HttpHostname(string host)
        {
            Host = host;
        }

        public string Host { get; }

        public override string ToString() => Host;
    }

    /// <summary>
    /// A request target: Uri is the path, Query what follows '?' (without it).
    /// </summary>
    public class HttpUri
    {
        public HttpUri(string location)
        {
            Location = location;
            // The target is split at the first '?': "/a/b?x=1&y=2" gives Uri "/a/b" and Query
            // "x=1&y=2"; "/a?" gives an empty Query.
            var query = location.IndexOf('?');
            Uri = query < 0 ? location : location[..query];
            Query = query < 0 ? string.Empty : location[(query + 1)..];
        }

        public string Location { get; }
        public string Uri { get; }
        public string Query { get; }

        /// <summary>
        /// The full Location, with the query, is what HttpConnection writes into the request line.
        /// </summary>
        public override string ToString() => Location;
    }

    public class HttpMimeType
    {
        public HttpMimeType(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString() => Value;
    }

    public class HttpResponseCode
    {
        public HttpResponseCode(int code)
        {
            Code = code;
        }

        public int Code { get; }

        /// <summary>
        /// True for the client error codes (4xx): the request, so the user's input, was rejected.
        /// </summary>
        public static bool IsHttpErrorInvalidInput(int statusCode)
        {
            // For example, 404 and 412 give true, while 399 and 500 give false.
            return statusCode is >= 400 and < 500;
        }

        public override string ToString() => Code.ToString();
    }

    public class HttpRequest
    {
        public HttpRequest(HttpMethod method, HttpUri path, HttpHeaderDictionary headers, string body, string httpVersion)
        {
            Method = method;
            Path = path;
            Headers = headers;
            Body = body;
            HttpVersion = httpVersion;
        }

        public HttpMethod Method { get; }
        public HttpUri Path { get; }
        public HttpHeaderDictionary Headers { get; }
        public string Body { get; }
        public string HttpVersion { get; }
    }

    public class HttpResponse
    {
        public HttpResponse(HttpHeaderDictionary headers, HttpResponseCode code, string codeText, string body, string httpVersion)
        {
            Headers = headers;
            Code = code;
            CodeText = codeText;
            // The body is held as decoded UTF-8 text, not as raw bytes.
            Body = body;
            // This is the protocol token from the status or request line, such as "HTTP/1.1".
            HttpVersion = httpVersion;
        }

        public HttpHeaderDictionary Headers { get; }
        public HttpResponseCode Code { get; }
        public string CodeText { get; }
        public string Body { get; }
        public string HttpVersion { get; }
    }

    public static class MethodConverter
    {
        public static string MethodToString(HttpMethod method) => method.Method;

        /// <summary>
        /// Any token is accepted without checking, since the server passes the request line's first
        /// word straight through.
        /// </summary>
        public static HttpMethod Parse(string method) => new(method);
    }
}
