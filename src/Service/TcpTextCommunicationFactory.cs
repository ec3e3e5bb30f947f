using System.Net.Sockets;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Service.Interfaces;

namespace Shared.Service
{
    /// <summary>
    /// Connects a new TCP text channel to the given host and port on each Create; a failed
    /// connect throws IOException.
    /// </summary>
    public class TcpTextCommunicationFactory : ITextCommunicationFactory
    {
        private readonly string _host;
        private readonly int _port;

        public TcpTextCommunicationFactory(string host, int port)
        {
            _host = host;
            _port = port;
        }

        public ITextMessageCommunication Create()
        {
            var client = new TcpClient();
            try
            {
                client.Connect(_host, _port);
            }
            catch (SocketException e)
            {
                client.Dispose();
                throw new IOException($"Connecting to {_host}:{_port} has failed: {e.Message}", e);
            }

            return new TcpTextMessageCommunication(client);
        }
    }
}
