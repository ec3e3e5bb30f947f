/*
 * Exception type carrying only a message, which lets callers catch this case apart from other
 * exceptions.
 */
using System;

namespace Shared.Client.Logic.Exceptions
{
    public class OidcException : Exception
    {
        public OidcException(string message) : base(message)
        {
        }
    }
}
