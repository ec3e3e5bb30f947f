using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces
{
    /// <summary>
    /// The server end of a local channel: listens once started and hands out each accepted
    /// connection as a text channel.
    /// </summary>
    public interface IServiceServerCommunicationFactory : IDisposable
    {
        void Start();

        Task<ITextMessageCommunication> AcceptAsync(CancellationToken cancellationToken);

        void Stop();
    }
}
