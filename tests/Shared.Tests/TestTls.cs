using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Shared.Tests;

/// <summary>
/// A test CA, a server certificate it issues for 127.0.0.1, and a one-request TLS server that
/// answers a JSON POST with {"greeting":"hello NAME","path":PATH}.
/// </summary>
internal sealed class TestTlsServer : IDisposable
{
    /// <summary>
    /// Port 0 asks the operating system for a free port, which Port reads back from the bound
    /// endpoint after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 _certificate;

    public TestTlsServer(X509Certificate2 certificate)
    {
        _certificate = certificate;
        _listener.Start();
        // Fire-and-forget: ServeAsync accepts one connection and then its task ends.
        _ = Task.Run(ServeAsync);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public static X509Certificate2 CreateCa(string name)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256);
        // The certificate is marked as a CA, with no path-length limit, and the extension is
        // critical.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        // The CA is valid from one day before creation to one day after it.
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    public static X509Certificate2 CreateServerCertificate(X509Certificate2 ca)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        // This OID is the server-authentication extended key usage.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        // The serial is eight random bytes, and the one-hour window on each side falls inside the
        // CA's one-day window.
        using var issued = request.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1), RandomNumberGenerator.GetBytes(8));
        using var withKey = issued.CopyWithPrivateKey(key);
        // A certificate with an ephemeral key is loaded from PKCS#12 so every platform can serve it.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }

    private async Task ServeAsync()
    {
        try
        {
            // Only the first incoming connection is accepted.
            using var client = await _listener.AcceptTcpClientAsync();
            await using var tls = new SslStream(client.GetStream());
            await tls.AuthenticateAsServerAsync(_certificate);
            var reader = new StreamReader(tls, Encoding.UTF8);
            var requestLine = await reader.ReadLineAsync();
            var length = 0;
            string? line;
            // Headers are read until the blank line ends them, or until end of stream when
            // ReadLineAsync returns null; "Content-Length: 14" becomes 14, since line[15..] skips
            // the 15 characters of "Content-Length:".
            while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
            {
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(line[15..].Trim());
            }
            // If there is no Content-Length header, length stays 0 and the body is empty.
            var body = new char[length];
            await reader.ReadBlockAsync(body, 0, length);
            var name = System.Text.Json.JsonDocument.Parse(new string(body)).RootElement.GetProperty("name").GetString();
            // The path is the second space-separated token of the request line; "POST /api/hello
            // HTTP/1.1" gives "/api/hello".
            var answer = $"{{\"greeting\":\"hello {name}\",\"path\":\"{requestLine!.Split(' ')[1]}\"}}";
            var bytes = Encoding.UTF8.GetBytes(answer);
            // Headers go out as ASCII, and Content-Length is the byte count of the UTF-8 body, not
            // its character count.
            await tls.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\n\r\n"));
            await tls.WriteAsync(bytes);
            await tls.FlushAsync();
        }
        catch (Exception)
        {
            // A refused handshake ends the server.
        }
    }

    /// <summary>
    /// Stopping the listener makes any accept still pending throw, and ServeAsync's catch absorbs
    /// that.
    /// </summary>
    public void Dispose() => _listener.Stop();
}
