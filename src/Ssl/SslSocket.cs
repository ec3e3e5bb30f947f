/*
 * Opens a TLS stream to a URL's host and port, and can check the server's chain against one CA
 * given as text. Connect opens the socket, wraps it in an SslStream whose callback is
 * ValidateServerCertificate, and runs the handshake. When the callback refuses, it records the
 * reason, and Connect throws that reason in place of the generic authentication failure. GetStream
 * returns the stream only after a Connect has succeeded.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Spa;
using Shared.Communication;
using Shared.Debug;
using Shared.Ssl.Exceptions;

namespace Shared.Ssl
{
    /// <summary>
    /// TLS to the URL's host and port. With a validation certificate (the CA, PEM or base64 DER)
    /// the server's chain must lead to that CA and nothing else; without one the server's
    /// certificate is taken as it is (the caller pins what it fetches). A refused certificate
    /// throws CertificateInvalidException, other failures IOException.
    /// </summary>
    public class SslSocket : ICommunication
    {
        private readonly Uri _url;
        private readonly X509Certificate2? _caCertificate;
        private readonly SpaConfig? _spa;
        private readonly string? _overrideSrcIp;
        private readonly string _debugName;
        private SslStream? _stream;
        /// <summary>
        /// The validation callback sets this during the handshake, and Connect clears it before
        /// each handshake, so a refusal from an earlier Connect is not reported again.
        /// </summary>
        private CertificateInvalidException? _certificateError;

        public SslSocket(Uri url, string? validationCertificate, SpaConfig? spa, string? overrideSrcIp, int? connectionTimeoutSeconds, string debugName)
        {
            _url = url;
            _spa = spa;
            _overrideSrcIp = overrideSrcIp;
            _debugName = debugName;
            TimeoutSeconds = connectionTimeoutSeconds ?? SocketCommunication.DefaultTimeoutSeconds;

            if (!string.IsNullOrEmpty(validationCertificate))
            {
                // PEM text is recognised by its header. Anything else must be base64 DER, and a
                // malformed string throws FormatException from Convert.
                _caCertificate = validationCertificate.Contains("-----BEGIN")
                    ? X509Certificate2.CreateFromPem(validationCertificate)
                    : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(validationCertificate));
            }
        }

        public int TimeoutSeconds { get; }

        public void Connect(string? ipAddress)
        {
            if (!string.IsNullOrEmpty(_spa?.Key))
            {
                // The knock packet belongs to the native shim; this managed socket sends none.
                Log.Debug($"[{_debugName}] SPA '{_spa.Name}' set; no knock is sent");
            }

            // A given IP address replaces the URL host for the connection only; the TLS server
            // name still comes from the URL host.
            var socket = SocketCommunication.ConnectSocket(ipAddress ?? _url.Host, _url.Port, _overrideSrcIp, TimeoutSeconds, _debugName);
            // The network stream owns the socket, so disposing the SslStream also closes it. The
            // timeouts are in milliseconds; for example, a TimeoutSeconds of 30 gives 30000.
            var network = new NetworkStream(socket, true) { ReadTimeout = TimeoutSeconds * 1000, WriteTimeout = TimeoutSeconds * 1000 };
            var stream = new SslStream(network, false, ValidateServerCertificate);
            _certificateError = null;

            try
            {
                stream.AuthenticateAsClient(_url.Host);
                _stream = stream;
            }
            catch (AuthenticationException e)
            {
                stream.Dispose();
                // The recorded reason takes precedence, so callers get a
                // CertificateInvalidException carrying InvalidCa. The cast lets the
                // null-coalescing operator choose between the two exception types.
                throw (Exception?)_certificateError ?? new IOException($"TLS with {_url.Host} has failed: {e.Message}", e);
            }
            catch (IOException)
            {
                // An IOException from the handshake is rethrown unchanged once the stream, and
                // with it the socket, is closed.
                stream.Dispose();
                throw;
            }
        }

        public System.IO.Stream GetStream()
        {
            return _stream ?? throw new InvalidOperationException("Not connected");
        }

        public void Dispose()
        {
            _stream?.Dispose();
        }

        private bool ValidateServerCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
        {
            if (certificate == null)
            {
                _certificateError = new CertificateInvalidException(false, "The server sent no certificate");
                return false;
            }

            if (_caCertificate == null)
            {
                // No CA to pin to yet: the only such request fetches the controller's CA, and the
                // caller checks its fingerprint against the profile link.
                return true;
            }

            using var custom = new X509Chain();
            // Only the given CA is accepted as the root, the system's trusted roots play no part,
            // and revocation is not checked.
            custom.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            custom.ChainPolicy.CustomTrustStore.Add(_caCertificate);
            custom.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

            // The certificates the server sent are offered as intermediates, so the custom chain
            // can be built through them.
            if (chain != null)
            {
                foreach (var element in chain.ChainElements)
                {
                    custom.ChainPolicy.ExtraStore.Add(element.Certificate);
                }
            }

            // Build takes an X509Certificate2, so a plain X509Certificate is reloaded from its raw
            // DER bytes.
            var server = certificate as X509Certificate2 ?? X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());

            if (!custom.Build(server))
            {
                var status = string.Join(", ", custom.ChainStatus.Select(s => s.Status));
                _certificateError = new CertificateInvalidException(true, $"The certificate of {_url.Host} is not trusted under the CA: {status}");
                return false;
            }

            // The name check still comes from the platform's policy errors; the chain-error flag
            // is not consulted here because the custom chain above decides trust.
            if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            {
                _certificateError = new CertificateInvalidException(false, $"The certificate does not name {_url.Host}");
                return false;
            }

            return true;
        }
    }
}
