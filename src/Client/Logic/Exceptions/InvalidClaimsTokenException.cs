/*
 * Exception type carrying only a message, for a claims token rejected as invalid.
 */
using System;

namespace Shared.Client.Logic.Exceptions
{
    public class InvalidClaimsTokenException : Exception
    {
        public InvalidClaimsTokenException(string message) : base(message)
        {
        }
    }
}
