using System.Net;
using System.Net.Sockets;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Service.Interfaces;

namespace Shared.Service
{
    /// <summary>
    /// A TCP listener on the given local address and port (0 picks a free port, see Port) that
    /// hands out each accepted connection as a text channel.
    /// </summary>
    public class TcpServiceServerCommunicationFactory : IServiceServerCommunicationFactory
    {
        private readonly TcpListener _listener;
        private bool _started;

        public TcpServiceServerCommunicationFactory(string host, int port)
        {
            var address = IPAddress.TryParse(host, out var ip) ? ip : Dns.GetHostAddresses(host)[0];
            _listener = new TcpListener(address, port);
        }

        /// <summary>
        /// The port listened on, known once started.
        /// </summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            if (_started)
            {
                return;
            }

            _listener.Start();
            _started = true;
        }

        public async Task<ITextMessageCommunication> AcceptAsync(CancellationToken cancellationToken)
        {
            var client = await _listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
            return new TcpTextMessageCommunication(client);
        }

        public void Stop()
        {
            _listener.Stop();
            _started = false;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
