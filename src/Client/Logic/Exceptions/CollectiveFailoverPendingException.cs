/*
 * Exception that takes no arguments and always carries the fixed message "Collective failover
 * pending".
 */
using System;

namespace Shared.Client.Logic.Exceptions
{
    public class CollectiveFailoverPendingException : Exception
    {
        public CollectiveFailoverPendingException() : base("Collective failover pending")
        {
        }
    }
}
