/*
 * Parses and writes HTTP/1.1 messages on a stream. The reader keeps one buffer; ReadLine,
 * ReadExactly and ReadToEnd all take bytes from it before reading from the stream, so data
 * belonging to the next message is not lost. A message is read by calling ReadLine for the start
 * line, then ReadHeaders, then ReadBody, in that order. The writer builds the head in Latin-1,
 * adds Content-Length when it is missing, and sends the head and body in one write.
 */
using System.Globalization;
using System.Text;
using Shared.Http.Header;

namespace Shared.Http
{
    /// <summary>
    /// Reads HTTP/1.1 start lines, headers and bodies from a stream through one buffer, so bytes
    /// of a following message are kept.
    /// </summary>
    internal class HttpMessageReader
    {
        private readonly System.IO.Stream _stream;
        private readonly byte[] _buffer = new byte[8192];
        /// <summary>
        /// The unread bytes are _buffer[_pos.._length). Fill is only called once they are all
        /// consumed, so overwriting the buffer loses nothing.
        /// </summary>
        private int _pos;
        private int _length;

        public HttpMessageReader(System.IO.Stream stream)
        {
            _stream = stream;
        }

        private bool Fill()
        {
            _pos = 0;
            // Stream.Read blocks until data arrives and returns 0 at the end of the stream, which
            // makes Fill return false.
            _length = _stream.Read(_buffer, 0, _buffer.Length);
            return _length > 0;
        }

        /// <summary>
        /// A line without its CR LF; null at the end of the stream.
        /// </summary>
        public string? ReadLine()
        {
            var line = new MemoryStream();

            while (true)
            {
                if (_pos == _length && !Fill())
                {
                    // A last line without a LF is still returned; only a stream that ends with no
                    // bytes gives null.
                    return line.Length == 0 ? null : Encoding.Latin1.GetString(line.ToArray());
                }

                var b = _buffer[_pos++];

                if (b == '\n')
                {
                    // Latin-1 maps each byte to one character. Trimming the CR also accepts lines
                    // that end with a bare LF.
                    return Encoding.Latin1.GetString(line.ToArray()).TrimEnd('\r');
                }

                line.WriteByte(b);
            }
        }

        public HttpHeaderDictionary ReadHeaders()
        {
            var headers = new HttpHeaderDictionary();
            string? line;

            // The loop stops at the blank line that ends the header block, or at the end of the
            // stream.
            while (!string.IsNullOrEmpty(line = ReadLine()))
            {
                var colon = line.IndexOf(':');

                // Lines without a colon, or with an empty name, are skipped.
                if (colon > 0)
                {
                    headers.Add(line[..colon].Trim(), line[(colon + 1)..].Trim());
                }
            }

            return headers;
        }

        /// <summary>
        /// The body by chunked transfer coding or Content-Length; without either, up to the end of
        /// the stream when untilClose, otherwise none.
        /// </summary>
        public byte[] ReadBody(HttpHeaderDictionary headers, bool untilClose)
        {
            var transferEncoding = headers.GetString("Transfer-Encoding");

            // Chunked transfer coding is checked first, so it wins over a Content-Length that is
            // also present.
            if (transferEncoding != null && transferEncoding.Contains("chunked", StringComparison.OrdinalIgnoreCase))
            {
                var body = new MemoryStream();

                while (true)
                {
                    var sizeLine = ReadLine() ?? throw new IOException("Connection closed inside a chunked body");
                    // The chunk size is hex, and extensions after ';' are dropped: "1a;x=y" gives
                    // 26.
                    var size = int.Parse(sizeLine.Split(';')[0].Trim(), NumberStyles.HexNumber);

                    if (size == 0)
                    {
                        // The trailer headers after the zero-size chunk are read and discarded so
                        // that the stream is positioned at the next message.
                        ReadHeaders();
                        return body.ToArray();
                    }

                    body.Write(ReadExactly(size));
                    // This consumes the CR LF that ends each chunk's data.
                    ReadLine();
                }
            }

            var contentLength = headers.GetString("Content-Length");

            if (contentLength != null)
            {
                // GetString joins repeated headers with ", ", so only the first value is used:
                // "12, 12" gives 12.
                return ReadExactly(int.Parse(contentLength.Split(',')[0].Trim(), CultureInfo.InvariantCulture));
            }

            return untilClose ? ReadToEnd() : [];
        }

        private byte[] ReadExactly(int count)
        {
            var result = new byte[count];
            var done = 0;

            while (done < count)
            {
                if (_pos == _length && !Fill())
                {
                    throw new IOException("Connection closed inside a body");
                }

                // Each pass copies whatever is buffered, up to the count still needed, and refills
                // only when the buffer is empty.
                var n = Math.Min(count - done, _length - _pos);
                Array.Copy(_buffer, _pos, result, done, n);
                _pos += n;
                done += n;
            }

            return result;
        }

        private byte[] ReadToEnd()
        {
            var result = new MemoryStream();
            // Bytes already buffered come first, then the rest of the stream is copied until it
            // closes.
            result.Write(_buffer, _pos, _length - _pos);
            _pos = _length;
            _stream.CopyTo(result);
            return result.ToArray();
        }
    }

    internal static class HttpMessageWriter
    {
        /// <summary>
        /// Writes the start line, the headers, Content-Length (unless given) and the body.
        /// </summary>
        public static void Write(System.IO.Stream stream, string startLine, HttpHeaderDictionary headers, byte[] body)
        {
            var head = new StringBuilder();
            head.Append(startLine).Append("\r\n");

            foreach (var header in headers.Headers)
            {
                head.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            }

            // A caller-given Content-Length is kept as is; otherwise it is set to the body's byte
            // count.
            if (!headers.Exists("Content-Length"))
            {
                head.Append("Content-Length: ").Append(body.Length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            }

            head.Append("\r\n");
            var headBytes = Encoding.Latin1.GetBytes(head.ToString());
            // The head and body are joined so that the message goes out in a single write before
            // the flush.
            var message = new byte[headBytes.Length + body.Length];
            headBytes.CopyTo(message, 0);
            body.CopyTo(message, headBytes.Length);
            stream.Write(message);
            stream.Flush();
        }
    }
}
