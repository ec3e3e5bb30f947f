/*
 * Bridges a StreamJsonRpc connection to the VPN driver for one site. The driver side calls Enqueue
 * with each message it gets for the site, and ReadAsync turns the queued items into
 * JsonRpcMessages one at a time. WriteAsync serializes each outgoing message with the same
 * formatter and sends it through the driver as a JsonDocument tagged with the site id. Complete
 * closes the queue, and ReadAsync returns null once the queue is drained.
 */
using System;
using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// Carries one site's control channel inside the VPN driver link: each JSON-RPC message goes
    /// out as the message of a "sendTo", and what the driver hands back for the site is read from
    /// a queue. Complete ends the reading, so the JsonRpc on top disconnects.
    /// </summary>
    public class ControlChannelMessageHandler : IJsonRpcMessageHandler
    {
        private readonly IVpnDriverControlChannelCommunication _driver;
        private readonly string _siteId;
        private readonly SystemTextJsonFormatter _formatter = new();
        /// <summary>
        /// Unbounded, so Enqueue never waits. After Complete, TryWrite fails and later messages are
        /// dropped without notice.
        /// </summary>
        private readonly Channel<object> _incoming = Channel.CreateUnbounded<object>();

        public ControlChannelMessageHandler(IVpnDriverControlChannelCommunication driver, string siteId)
        {
            _driver = driver;
            _siteId = siteId;
        }

        public bool CanRead => true;
        public bool CanWrite => true;
        public IJsonRpcMessageFormatter Formatter => _formatter;

        /// <summary>
        /// A message from the site's gateway: a JsonElement, JsonNode, JsonDocument or JSON text.
        /// </summary>
        public void Enqueue(object message)
        {
            _incoming.Writer.TryWrite(message);
        }

        public void Complete()
        {
            _incoming.Writer.TryComplete();
        }

        public async ValueTask<JsonRpcMessage?> ReadAsync(CancellationToken cancellationToken)
        {
            // WaitToReadAsync turns false only when the queue is completed and empty; the loop
            // then ends and null is returned.
            while (await _incoming.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Another reader may have taken the item between the wait and the read; in that
                // case it waits again.
                if (!_incoming.Reader.TryRead(out var message))
                {
                    continue;
                }

                try
                {
                    return _formatter.Deserialize(new ReadOnlySequence<byte>(ToUtf8(message)));
                }
                catch (Exception e)
                {
                    // A message that does not parse as JSON-RPC is skipped, and reading goes on
                    // with the next one.
                    Log.Warn($"Dropping a control channel message of site '{_siteId}': {e.Message}");
                }
            }

            return null;
        }

        public ValueTask WriteAsync(JsonRpcMessage jsonRpcMessage, CancellationToken cancellationToken)
        {
            var buffer = new ArrayBufferWriter<byte>();
            // The formatter is shared by all writes; the lock keeps concurrent serializations
            // apart.
            lock (_formatter)
            {
                _formatter.Serialize(buffer, jsonRpcMessage);
            }

            // Each outgoing message gets a fresh Guid as its id. The send is made before
            // returning, so the returned ValueTask is already complete.
            _driver.SendControlChannelMessage(new VpnDriverControlChannelMessageContract
            {
                Id = Guid.NewGuid().ToString(),
                SiteId = _siteId,
                Message = JsonDocument.Parse(buffer.WrittenMemory)
            });
            return default;
        }

        /// <summary>
        /// Raw JSON text is taken as is from elements, documents and strings. A JsonNode is written
        /// out by ToJsonString, and any other object is serialized with default JsonSerializer
        /// options.
        /// </summary>
        private static byte[] ToUtf8(object message) => message switch
        {
            JsonElement element => Encoding.UTF8.GetBytes(element.GetRawText()),
            JsonDocument document => Encoding.UTF8.GetBytes(document.RootElement.GetRawText()),
            JsonNode node => Encoding.UTF8.GetBytes(node.ToJsonString()),
            string text => Encoding.UTF8.GetBytes(text),
            _ => JsonSerializer.SerializeToUtf8Bytes(message)
        };
    }
}
