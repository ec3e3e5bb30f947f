/*
 * Opens a socket to the URL and wraps it in an HTTP connection inside a RestBase.
 */
using System;
using System.IO;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Spa;
using Shared.Http;
using Shared.Ssl;

namespace Shared.Communication.Rest.Factory
{
    public static class JsonRestFactory
    {
        public static RestBase CreateJsonRest(Uri url, string? validationCertificate, SpaConfig? spa, string? overrideSrcIp, int? connectionTimeout = null, string? ipAddress = null)
        {
            try
            {
                ICommunication communication;

                // Only the exact scheme "http" uses a plain socket; every other scheme goes
                // through SslSocket with the validation certificate.
                if (url.Scheme == "http")
                {
                    communication = new SocketCommunication(url, connectionTimeout, "REST");
                }
                else
                {
                    communication = new SslSocket(url, validationCertificate, spa, overrideSrcIp, connectionTimeout, "REST");
                }

                communication.Connect(ipAddress);
                var connection = new HttpConnection(communication, new HttpHostname(url.Host));
                return new RestBase(connection);
            }
            catch (InvalidOperationException e)
            {
                // Only InvalidOperationException is converted, keeping its message and inner
                // exception; other exceptions pass through unchanged.
                throw new IOException(e.Message, e);
            }
        }
    }
}
