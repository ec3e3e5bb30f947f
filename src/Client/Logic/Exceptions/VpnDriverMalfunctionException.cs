/*
 * Exception type carrying only a message, for a malfunctioning VPN driver.
 */
using System;

namespace Shared.Client.Logic.Exceptions
{
    public class VpnDriverMalfunctionException : Exception
    {
        public VpnDriverMalfunctionException(string message) : base(message)
        {
        }
    }
}
