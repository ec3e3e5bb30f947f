/*
 * Wraps an ITextMessageCommunication in a CommunicationTextLineStream so it can be used as a
 * System.IO.Stream. The one-argument overload uses "stream" as the debug name.
 */
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream
{
    public static class CommunicationExtensions
    {
        public static System.IO.Stream AsStream(this ITextMessageCommunication communication)
        {
            return new CommunicationTextLineStream(communication, "stream");
        }
        
        public static System.IO.Stream AsStream(this ITextMessageCommunication communication, string debugName)
        {
            return new CommunicationTextLineStream(communication, debugName);
        }
    }
}
