/*
 * Resolves the URI's host to a list of IPs and hands out one REST connection per address. Callers
 * run ResolveIps, then CreateRest for the current address, then NextIp while HasMoreIps.
 * _lookUpIPs and _ipPos are the cursor these calls share.
 */
using System;
using System.Net;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility;
using Shared.Utility.Url;

namespace Shared.Communication.Rest.Factory
{
    public class JsonRestConnectionFactory
    {
        private readonly Uri _uri;
        private readonly int? _connectionTimeout;

        private IPAddress[] _lookUpIPs;
        private int _ipPos;

        public JsonRestConnectionFactory(Uri uri, int? connectionTimeout = null)
        {
            _uri = uri;
            _connectionTimeout = connectionTimeout;
        }

        public void ResolveIps()
        {
            // The first entry of the old list is the address tried first last time; it is
            // remembered so it can lead again.
            IPAddress previousIP = null;

            if (_lookUpIPs != null)
            {
                previousIP = _lookUpIPs[0];
            }

            _ipPos = 0;
            UrlLookup.Lookup(_uri, out var lookUpIPs);

            // On a failed lookup the old list is reused; with no old list the list stays null,
            // HasMoreIps is false and CreateRest passes no address.
            if (lookUpIPs == null)
            {
                if (_lookUpIPs == null)
                {
                    return;
                }

                Log.Info("Falling back to the previous IP list: " + _lookUpIPs.ToArrayString());
            }
            else
            {
                _lookUpIPs = lookUpIPs;
            }

            // The shuffle spreads load, then the remembered address is moved back to the front.
            Randomizer.Randomize(_lookUpIPs);
            PrioritizePreferredIp(previousIP, _lookUpIPs);
        }

        /// <summary>
        /// Compares by value, so the previous address is found in a new lookup too.
        /// Example: [B,C,A] with A as previous becomes [A,B,C], keeping the others in
        /// order.
        /// </summary>
        public static void PrioritizePreferredIp(IPAddress? previousIP, IPAddress?[] lookUpIPs)
        {
            if (previousIP is null) return;
            var index = Array.FindIndex(lookUpIPs, ip => previousIP.Equals(ip));

            if (index != -1 && !previousIP.Equals(lookUpIPs[0]))
            {
                while (index > 0)
                {
                    lookUpIPs[index] = lookUpIPs[index - 1];
                    --index;
                }
                lookUpIPs[0] = previousIP;
            }
        }

        public bool HasMoreIps()
        {
            // With a null list the lifted comparison against null is false.
            return _ipPos < _lookUpIPs?.Length;
        }

        public void NextIp()
        {
            _ipPos++;
        }

        public RestBase CreateRest(string? validationCertificate, Client.Spa.SpaConfig? spa, string? overrideSrcIp)
        {
            // No bounds check: call only while HasMoreIps is true, or indexing throws.
            var ipAddress = _lookUpIPs?[_ipPos].ToString();
            return JsonRestFactory.CreateJsonRest(_uri, validationCertificate, spa, overrideSrcIp, _connectionTimeout, ipAddress);
        }
    }
}
