/*
 * Opens blocking TCP connections with a connect timeout. An instance connects to its URL's port,
 * at a given address or the URL host, and wraps the socket in a NetworkStream that owns it, so
 * disposing the stream closes the socket; GetStream throws until Connect has run. ConnectSocket
 * resolves the host, tries each address in order, returns the first socket that connects and turns
 * every failure into IOException.
 */
using System.Net;
using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Communication
{
    /// <summary>
    /// A plain TCP connection to the URL's port.
    /// </summary>
    public class SocketCommunication : ICommunication
    {
        /// <summary>
        /// Used when the caller gives no connection timeout.
        /// </summary>
        public const int DefaultTimeoutSeconds = 10;

        private readonly Uri _url;
        private readonly string _debugName;
        /// <summary>
        /// Null until Connect succeeds.
        /// </summary>
        private NetworkStream? _stream;

        public SocketCommunication(Uri url, int? connectionTimeoutSeconds, string debugName)
        {
            _url = url;
            _debugName = debugName;
            // A null timeout falls back to 10 seconds; the limit applies to each address tried, so
            // a host with three addresses can take up to 30 seconds.
            TimeoutSeconds = connectionTimeoutSeconds ?? DefaultTimeoutSeconds;
        }

        public int TimeoutSeconds { get; }

        public void Connect(string? ipAddress)
        {
            // An explicit address skips the URL host but keeps the URL port; no source address is
            // bound.
            var socket = ConnectSocket(ipAddress ?? _url.Host, _url.Port, null, TimeoutSeconds, _debugName);
            _stream = new NetworkStream(socket, true);
        }

        public System.IO.Stream GetStream()
        {
            return _stream ?? throw new InvalidOperationException("Not connected");
        }

        public void Dispose()
        {
            _stream?.Dispose();
        }

        /// <summary>
        /// Tries each address of the host in turn, bound to the source address when one is given.
        /// Every failure, a timeout included, ends in IOException.
        /// </summary>
        public static Socket ConnectSocket(string host, int port, string? sourceIp, int timeoutSeconds, string debugName)
        {
            IPAddress[] addresses;

            try
            {
                // A literal IP address is used without a lookup; a name goes to DNS, which may
                // return several IPv4 and IPv6 addresses.
                addresses = IPAddress.TryParse(host, out var ip) ? [ip] : Dns.GetHostAddresses(host);
            }
            catch (SocketException e)
            {
                throw new IOException($"Resolving '{host}' has failed: {e.Message}", e);
            }

            Exception? lastError = null;

            foreach (var address in addresses)
            {
                // Each attempt gets a new socket of the address's family; NoDelay turns off
                // Nagle's algorithm so small writes go out at once.
                var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    if (sourceIp != null)
                    {
                        // Port 0 lets the system pick the local port; a malformed sourceIp throws
                        // FormatException, which is caught below like a failed connect.
                        socket.Bind(new IPEndPoint(IPAddress.Parse(sourceIp), 0));
                    }

                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                    // Waits synchronously; the token cancels the connect when the timeout passes,
                    // which surfaces as OperationCanceledException.
                    socket.ConnectAsync(new IPEndPoint(address, port), timeout.Token).AsTask().GetAwaiter().GetResult();
                    Log.Debug($"[{debugName}] connected to {address}:{port}");
                    return socket;
                }
                catch (Exception e) when (e is SocketException or OperationCanceledException or FormatException)
                {
                    socket.Dispose();
                    // A timeout becomes a TimeoutException so the final message names it; only the
                    // error of the last address tried is kept.
                    lastError = e is OperationCanceledException ? new TimeoutException($"Connect timed out after {timeoutSeconds} s") : e;
                }
            }

            // Also reached when resolution returns no addresses; lastError is then null and the
            // message ends after the colon.
            throw new IOException($"Connecting to {host}:{port} has failed: {lastError?.Message}", lastError);
        }
    }
}
