/*
 * Subtype of CryptographicException carrying only a message, so existing cryptographic catch
 * blocks also catch it.
 */
using System.Security.Cryptography;

namespace Shared.Client.Logic.Exceptions
{
    public class CryptographicCachedPinException: CryptographicException
    {
        public CryptographicCachedPinException(string message) : base(message)
        {
        }
    }
}
