/*
 * Adapts a message channel to System.IO.Stream so that line-based readers and writers can use it.
 * Reads hand out one received message at a time from _readBuffer and fetch the next message only
 * once that one is used up. Writes gather bytes in _writeBuffer and send each finished line.
 * Readers and writers each have their own semaphore, so one read and one write may run at the same
 * time. Length, Position, Seek and SetLength are not supported.
 */
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Base.Stream
{
    /// <summary>
    /// Presents a text message channel as a byte stream with one message a line: each received
    /// message is read as its UTF-8 bytes and '\n', and each written line is sent as one message.
    /// Disposing the stream closes the channel.
    /// </summary>
    public class CommunicationTextLineStream : System.IO.Stream
    {
        private readonly ITextMessageCommunication _communication;
        private readonly string _debugName;
        private readonly SemaphoreSlim _readLock = new(1, 1);
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private readonly MemoryStream _writeBuffer = new();
        /// <summary>
        /// Holds the current message's bytes, including its '\n'; _readPos counts how many have
        /// been handed out. Both start empty, so the first read fetches a message.
        /// </summary>
        private byte[] _readBuffer = [];
        private int _readPos;

        public CommunicationTextLineStream(ITextMessageCommunication communication, string debugName)
        {
            _communication = communication;
            _debugName = debugName;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // The synchronous overloads block on the async ones, so every path shares the same
            // lock and buffers.
            return ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            await _readLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A new message is received only when the current one is fully consumed, so a read
                // into a short buffer leaves the rest for the next call.
                if (_readPos == _readBuffer.Length)
                {
                    var message = await _communication.ReceiveAsync(cancellationToken).ConfigureAwait(false);

                    if (message == null)
                    {
                        Log.Debug($"[{_debugName}] channel closed");
                        // Returning 0 tells the caller the stream has ended.
                        return 0;
                    }

                    _readBuffer = Encoding.UTF8.GetBytes(message + "\n");
                    _readPos = 0;
                }

                // Example: the message "ok" becomes the bytes o, k, '\n'. With a 2-byte buffer,
                // the first read returns 2 bytes and the second returns 1, and only the third read
                // receives a new message.
                var count = Math.Min(buffer.Length, _readBuffer.Length - _readPos);
                _readBuffer.AsMemory(_readPos, count).CopyTo(buffer);
                _readPos += count;
                return count;
            }
            finally
            {
                _readLock.Release();
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        }

        /// <summary>
        /// Bytes are kept until a '\n' ends the line; a trailing '\r' is dropped.
        /// </summary>
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var data = buffer;
                int newline;

                // Each '\n' in the chunk ends a line: the bytes before it join the bytes kept from
                // earlier writes and are sent as one message. For example, writing "ab" and then
                // "c\r\nd" sends "abc" and keeps "d".
                while ((newline = data.Span.IndexOf((byte)'\n')) >= 0)
                {
                    _writeBuffer.Write(data.Span[..newline]);
                    data = data[(newline + 1)..];
                    // Decoding happens only once a line is complete, so a UTF-8 character split
                    // across two writes is still decoded whole. GetBuffer avoids a copy, and only
                    // its first Length bytes are valid.
                    var message = Encoding.UTF8.GetString(_writeBuffer.GetBuffer(), 0, (int)_writeBuffer.Length).TrimEnd('\r');
                    // The buffer is cleared before the send, so if SendAsync throws, this line is
                    // not kept for a later write.
                    _writeBuffer.SetLength(0);
                    await _communication.SendAsync(message, cancellationToken).ConfigureAwait(false);
                }

                // Bytes after the last '\n' wait for a later write, and Flush does not send them.
                _writeBuffer.Write(data.Span);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        /// <summary>
        /// There is nothing to flush: finished lines are sent at once, and a partial line is sent
        /// only when its '\n' arrives.
        /// </summary>
        public override void Flush()
        {
        }

        public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The stream owns the channel, so disposing the stream closes the channel too.
                _communication.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
