using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces
{
    /// <summary>
    /// Opens a new text channel to a service on each call.
    /// </summary>
    public interface ITextCommunicationFactory
    {
        ITextMessageCommunication Create();
    }
}
