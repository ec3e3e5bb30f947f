namespace Shared.Base.Stream.Interfaces
{
    /// <summary>
    /// A byte connection to one server (plain TCP or TLS) that HttpConnection speaks over.
    /// </summary>
    public interface ICommunication : IDisposable
    {
        /// <summary>
        /// The connect and read timeout in seconds.
        /// </summary>
        int TimeoutSeconds { get; }

        /// <summary>
        /// Connects to the given address, or to the URL's host when it is null. Failures throw
        /// IOException (or InvalidOperationException).
        /// </summary>
        void Connect(string? ipAddress);

        /// <summary>
        /// The connected stream; throws InvalidOperationException before Connect.
        /// </summary>
        System.IO.Stream GetStream();
    }
}
