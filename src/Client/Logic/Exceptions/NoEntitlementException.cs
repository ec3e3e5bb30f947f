/*
 * Exception with no message or data; only its type signals the condition.
 */
using System;

namespace Shared.Client.Logic.Exceptions
{
    public class NoEntitlementException : Exception
    {
        public NoEntitlementException()
        {
        }
    }
}
