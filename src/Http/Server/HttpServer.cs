/*
 * Serves HTTP/1.1 on the loopback address. Start launches an accept loop that runs each connection
 * on its own task. That task reads requests one after another with a shared HttpMessageReader,
 * passes each to the executor, and writes the reply, until the connection closes, a read times
 * out, or keep-alive ends. Stop cancels the loop and stops the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Shared.Debug;
using Shared.Http.Header;
using Shared.Http.Server.Interfaces;

namespace Shared.Http.Server
{
    /// <summary>
    /// An HTTP/1.1 server on the loopback address that hands each request to the executor. Port 0
    /// picks a free port (see Port). Connections are kept alive until the client closes them or
    /// asks for close.
    /// </summary>
    public class HttpServer : IDisposable
    {
        /// <summary>
        /// This is applied as the client stream's ReadTimeout; waiting longer for a request throws
        /// IOException, which ends the connection.
        /// </summary>
        private const int IdleTimeoutMilliseconds = 30000;

        private readonly IHttpExecutor _executor;
        private readonly string _debugName;
        private readonly TcpListener _listener;
        private CancellationTokenSource? _cancellation;

        public HttpServer(int port, IHttpExecutor executor, string debugName, bool reuseAddress)
        {
            _executor = executor;
            _debugName = debugName;
            _listener = new TcpListener(IPAddress.Loopback, port);
            // The option is set before Start binds the socket, because it has to be in place
            // before binding.
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, reuseAddress);
        }

        /// <summary>
        /// With port 0 this must be read after Start to get the port the system assigned.
        /// </summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// Starts listening; a second call does nothing.
        /// </summary>
        public void Start()
        {
            if (_cancellation != null)
            {
                return;
            }

            _listener.Start();
            _cancellation = new CancellationTokenSource();
            // The accept loop runs without being awaited; Stop ends it through the token.
            _ = AcceptLoopAsync(_cancellation.Token);
            Log.Debug($"[{_debugName}] listening on port {Port}");
        }

        public void Stop()
        {
            if (_cancellation == null)
            {
                return;
            }

            // The token is cancelled before the listener stops, so a pending accept ends with one
            // of the exceptions the accept loop catches, and the loop returns.
            _cancellation.Cancel();
            _cancellation = null;
            _listener.Stop();
        }

        public void Dispose()
        {
            Stop();
        }

        private async Task AcceptLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
                }
                catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
                {
                    return;
                }

                // Each connection gets its own task so the loop can accept again at once; the
                // executor may therefore be called concurrently.
                _ = Task.Run(() => ServeAsync(client), CancellationToken.None);
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    stream.ReadTimeout = IdleTimeoutMilliseconds;
                    var reader = new HttpMessageReader(stream);

                    // Requests on one connection are handled strictly one after another, since
                    // they share the reader's buffer.
                    while (await ServeOneAsync(stream, reader).ConfigureAwait(false))
                    {
                    }
                }
                catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
                {
                    // A timeout, a reset or a close during an exchange ends the connection here;
                    // the using block then disposes the client.
                    Log.Debug($"[{_debugName}] connection ended: {e.Message}");
                }
            }
        }

        /// <summary>
        /// False when the connection is to be closed.
        /// </summary>
        private async Task<bool> ServeOneAsync(System.IO.Stream stream, HttpMessageReader reader)
        {
            var requestLine = reader.ReadLine();

            // A closed stream gives null, and an empty line is also taken as the end of the
            // connection.
            if (string.IsNullOrEmpty(requestLine))
            {
                return false;
            }

            var parts = requestLine.Split(' ');

            // Exactly three space-separated words are required: "GET /x HTTP/1.1" passes, but a
            // double space gives 400 and closes the connection.
            if (parts.Length != 3)
            {
                WriteResponse(stream, new HttpResponse(new HttpHeaderDictionary(), new HttpResponseCode(400), "Bad Request", string.Empty, "HTTP/1.1"), false);
                return false;
            }

            var headers = reader.ReadHeaders();
            // Passing false means a request with no length and no chunking has an empty body
            // rather than being read until close.
            var body = Encoding.UTF8.GetString(reader.ReadBody(headers, false));
            var request = new HttpRequest(MethodConverter.Parse(parts[0]), new HttpUri(parts[1]), headers, body, parts[2]);
            // Only HTTP/1.1 keeps the connection open, and only if Connection is exactly "close"
            // in any case; since repeated values are joined, "close, x" keeps it open.
            var keepAlive = parts[2] == "HTTP/1.1" && !string.Equals(headers.GetString("Connection"), "close", StringComparison.OrdinalIgnoreCase);

            HttpResponse? response;
            try
            {
                response = await _executor.Execute(request).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Error($"[{_debugName}] {parts[0]} {request.Path.Uri} has failed: {e.Message}");
                response = new HttpResponse(new HttpHeaderDictionary(), new HttpResponseCode(500), "Internal Server Error", string.Empty, "HTTP/1.1");
            }

            // A null from the executor is answered with 400, as IHttpExecutor defines it.
            response ??= new HttpResponse(new HttpHeaderDictionary(), new HttpResponseCode(400), "Bad Request", string.Empty, "HTTP/1.1");
            WriteResponse(stream, response, keepAlive);
            return keepAlive;
        }

        private static void WriteResponse(System.IO.Stream stream, HttpResponse response, bool keepAlive)
        {
            var headers = new HttpHeaderDictionary();

            foreach (var header in response.Headers.Headers)
            {
                // The executor's Content-Length and Connection headers are dropped: the writer
                // computes the length from the UTF-8 body, and Connection must match keepAlive.
                if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) &&
                    !header.Key.Equals("Connection", StringComparison.OrdinalIgnoreCase))
                {
                    headers.Add(header.Key, header.Value);
                }
            }

            headers.Add("Connection", keepAlive ? "keep-alive" : "close");
            var body = Encoding.UTF8.GetBytes(response.Body ?? string.Empty);
            // A null HttpVersion falls back to HTTP/1.1 in the status line.
            HttpMessageWriter.Write(stream, $"{response.HttpVersion ?? "HTTP/1.1"} {response.Code.Code} {response.CodeText}", headers, body);
        }
    }
}
