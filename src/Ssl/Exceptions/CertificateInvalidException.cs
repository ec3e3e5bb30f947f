namespace Shared.Ssl.Exceptions
{
    /// <summary>
    /// The server's certificate was refused. InvalidCa is true when its chain does not lead to the
    /// given CA, so another CA may be tried.
    /// </summary>
    public class CertificateInvalidException : Exception
    {
        public CertificateInvalidException(bool invalidCa)
            : this(invalidCa, invalidCa ? "The certificate chain is not trusted under the CA" : "The certificate is invalid")
        {
        }

        public CertificateInvalidException(bool invalidCa, string message, Exception? innerException = null)
            : base(message, innerException)
        {
            InvalidCa = invalidCa;
        }

        public bool InvalidCa { get; }
    }
}
