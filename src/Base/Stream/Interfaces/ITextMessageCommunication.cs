namespace Shared.Base.Stream.Interfaces
{
    /// <summary>
    /// A text channel that carries whole messages, one at a time, in each direction.
    /// </summary>
    public interface ITextMessageCommunication : IDisposable
    {
        bool IsConnected { get; }

        Task SendAsync(string message, CancellationToken cancellationToken = default);

        /// <summary>
        /// The next message, or null once the channel is closed.
        /// </summary>
        Task<string?> ReceiveAsync(CancellationToken cancellationToken = default);

        void Close();
    }
}
