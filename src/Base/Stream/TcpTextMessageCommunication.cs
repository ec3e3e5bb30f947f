/*
 * Frames text messages as UTF-8 lines over one TCP connection. Sends hold a lock, so concurrent
 * messages never interleave their bytes. Receives read lines through a single StreamReader and
 * report a closed or failing connection as null. Close runs its shutdown at most once, and Dispose
 * simply calls it.
 */
using System.Net.Sockets;
using System.Text;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream
{
    /// <summary>
    /// A text message channel over a connected TCP socket: each message is one UTF-8 line ending
    /// in '\n'.
    /// </summary>
    public class TcpTextMessageCommunication : ITextMessageCommunication
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly StreamReader _reader;
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        /// <summary>
        /// 0 while open and 1 after Close; the Interlocked exchange lets only the first caller shut
        /// the socket down.
        /// </summary>
        private int _closed;

        public TcpTextMessageCommunication(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
            _reader = new StreamReader(_stream, new UTF8Encoding(false));
        }

        public bool IsConnected => _closed == 0 && _client.Connected;

        public async Task SendAsync(string message, CancellationToken cancellationToken = default)
        {
            // A message that itself contains '\n' reaches the peer as several lines.
            var bytes = Encoding.UTF8.GetBytes(message + "\n");
            await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await _stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        public async Task<string?> ReceiveAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var line = await _reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                // ReadLineAsync gives null at end of stream, which the interface defines as a
                // closed channel.
                return line?.TrimEnd('\r');
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
                // A reset or disposed connection reads as closed instead of throwing.
                return null;
            }
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0)
            {
                return;
            }

            try
            {
                // The socket is shut down before disposal so the peer sees the connection end.
                // Errors from a socket that is already gone are ignored.
                _client.Client.Shutdown(SocketShutdown.Both);
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
            }

            _client.Dispose();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
