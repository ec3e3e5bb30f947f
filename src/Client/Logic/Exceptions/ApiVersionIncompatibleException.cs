/*
 * Exception for an incompatible API version, which keeps the triggering exception as its inner
 * exception.
 */
using System;

namespace Shared.Client.Logic.Exceptions
{
    public class ApiVersionIncompatibleException : Exception
    {
        public ApiVersionIncompatibleException(string message, Exception e) : base(message, e)
        {
        }
    }
}
