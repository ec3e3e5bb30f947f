/*
 * Exception carrying a log message plus separate user-facing text, which UrlFormatter fills from
 * DisplayMessages.
 */
using System;

namespace Shared.Client.Url
{
    public class UrlException : Exception
    {
        public UrlException(string message, string userFriendlyError) : base(message)
        {
            UserFriendlyError = userFriendlyError;
        }

        public string UserFriendlyError { get; }
    }
}
