/*
 * Sends HTTP/1.1 requests over a connected communication and reads the response back through one
 * HttpMessageReader that is kept across requests. Request holds a lock for the whole exchange. It
 * sets the timeouts, writes the request line, headers and body, and then reads responses, skipping
 * interim 100 responses. A 2xx response is returned; any other status is thrown as an
 * HttpException subclass that carries the body.
 */
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Http.Exceptions;
using Shared.Http.Header;

namespace Shared.Http
{
    /// <summary>
    /// HTTP/1.1 requests, one at a time, over a connected communication. A status other than 2xx
    /// throws the matching HttpException; no redirect is followed. Disposing this disposes the
    /// communication.
    /// </summary>
    public class HttpConnection : IDisposable
    {
        private readonly ICommunication _communication;
        /// <summary>
        /// Serialises whole request/response exchanges, since the stream and the reader's buffer
        /// are shared; interleaved callers would mix their messages.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Created on the first request and reused afterwards, so bytes read past one response stay
        /// buffered for the next.
        /// </summary>
        private HttpMessageReader _reader;

        public HttpConnection(ICommunication communication, HttpHostname hostname)
        {
            _communication = communication;
            Hostname = hostname;
        }

        public HttpHostname Hostname { get; }

        /// <summary>
        /// Reads and writes time out after the communication's timeout plus extraTimeoutSeconds;
        /// a timeout or a closed connection throws IOException.
        /// </summary>
        public HttpResponse Request(HttpMethod method, HttpUri uri, HttpMimeType contentType, byte[] body,
            HttpHeaderDictionary headers, int extraTimeoutSeconds)
        {
            lock (_lock)
            {
                var stream = _communication.GetStream();
                // Seconds become milliseconds; for example, a timeout of 10 plus an extra of 5
                // gives 15000 ms for both reads and writes.
                stream.ReadTimeout = stream.WriteTimeout = (_communication.TimeoutSeconds + extraTimeoutSeconds) * 1000;
                _reader ??= new HttpMessageReader(stream);

                var requestHeaders = new HttpHeaderDictionary();
                // Host and Content-Type always go first, even with an empty body. Caller headers
                // are appended after them, so a name the caller repeats is sent twice.
                requestHeaders.Add("Host", Hostname.ToString());
                requestHeaders.Add("Content-Type", contentType.ToString());

                foreach (var header in headers.Headers)
                {
                    requestHeaders.Add(header.Key, header.Value);
                }

                HttpMessageWriter.Write(stream, $"{MethodConverter.MethodToString(method)} {uri} HTTP/1.1", requestHeaders, body);

                HttpResponse response;

                // Interim 100 Continue responses are read and discarded until a final status
                // arrives.
                do
                {
                    response = ReadResponse(method);
                } while (response.Code.Code == 100);

                var code = response.Code.Code;

                if (code is >= 200 and < 300)
                {
                    return response;
                }

                var message = $"HTTP {code} {response.CodeText}";
                throw code switch
                {
                    303 => new HttpSeeOtherException(message, response.Body),
                    401 => new HttpUnauthorizedException(message, response.Body),
                    402 => new HttpLicenseException(message, response.Body),
                    404 => new HttpNotFoundException(message, response.Body),
                    406 => new HttpNotAcceptableException(message, response.Body),
                    412 => new HttpPreconditionFailedException(message, response.Body),
                    500 => new HttpInternalServerError(message, response.Body),
                    _ => new HttpException(code, message, response.Body)
                };
            }
        }

        private HttpResponse ReadResponse(HttpMethod method)
        {
            var statusLine = _reader.ReadLine() ?? throw new IOException($"{Hostname} closed the connection");
            // The count of 3 keeps spaces inside the reason phrase: "HTTP/1.1 404 Not Found" gives
            // "HTTP/1.1", "404" and "Not Found".
            var parts = statusLine.Split(' ', 3);

            if (parts.Length < 2 || !parts[0].StartsWith("HTTP/", StringComparison.Ordinal) || !int.TryParse(parts[1], out var code))
            {
                throw new IOException($"Invalid HTTP status line from {Hostname}: '{statusLine}'");
            }

            var headers = _reader.ReadHeaders();
            // Responses to HEAD, 1xx, 204 and 304 carry no body, and trying to read one would
            // block on the stream.
            var noBody = method == HttpMethod.Head || code is < 200 or 204 or 304;
            // Passing true means a response with neither chunking nor Content-Length is read until
            // the server closes the connection.
            var body = noBody ? [] : _reader.ReadBody(headers, true);
            return new HttpResponse(headers, new HttpResponseCode(code), parts.Length > 2 ? parts[2] : string.Empty,
                Encoding.UTF8.GetString(body), parts[0]);
        }

        public void Dispose()
        {
            _communication.Dispose();
        }
    }
}
