/*
 * Defines what the client can read about the machine and adds defaults and helpers built on it.
 * Implementations must supply device and OS info, MAC addresses, network interfaces, DNS suffixes,
 * admin state, version, locale, firewall state and custom claims. The other members have default
 * bodies that report no elevation, no multi-user or always-on mode, an empty current user, empty
 * lists and an idle time of zero, and that invoke delegates directly. Extension filters DNS
 * suffixes and combines the provider's answers and a proxy probe into one
 * LoggableSystemInfoContract.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface ISystemInformationProvider
    {
        DeviceInfo DeviceInfo { get; }
        Os OsInformation { get; }
        ComparableList GetMacAddresses();
        ComparableList GetFilteredMacAddresses();
        IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces();
        IEnumerable<string> GetDnsSuffixes();
        bool IsAdmin();
        string GetClientVersion();
        string GetLocale();
        bool IsFirewallEnabled();
        ComparableDictionary GetCustomClaims();
        /// <summary>
        /// The default ignores the web information it is given.
        /// </summary>
        void SetWebInformation(string locale, string osName, string deviceId, object browser) { }

        /// <summary>
        /// The default answers false, so DeviceClaimsHandler does not block device scripts for
        /// elevation unless an implementation overrides this.
        /// </summary>
        public bool IsElevated()
        {
            return false;
        }

        public Task<IEnumerable<(string, string)>> GetCustomSystemInformationAsync(IEnumerable<Uri> dnsAddressesToResolve)
        {
            return Task.FromResult(new List<(string, string)>() as IEnumerable<(string, string)>);
        }

        public bool IsMultiUser()
        {
            return false;
        }

        public bool IsAlwaysOn()
        {
            return false;
        }

        public string GetCurrentUser()
        {
            return string.Empty;
        }

        public int SystemIdleTime
        {
            get => 0;
            // The setter discards the value, so the default always reads 0.
            set { }
        }

        public IEnumerable<FileInfo> GetConfigFiles()
        {
            return new List<FileInfo>();
        }

        public IEnumerable<(string, string)> GetLogPaths()
        {
            return new List<(string, string)>();
        }

        /// <summary>
        /// The default invokes func and returns its result, and any exception propagates.
        /// </summary>
        public T RunAsClient<T>(Func<T> func)
        {
            return func();
        }
        /// <summary>
        /// Returns the delegate's task itself, without awaiting it.
        /// </summary>
        public Task<T> RunAsClientAsync<T>(Func<Task<T>> func)
        {
            return func();
        }
    }

    public static class Extension
    {
        public static IEnumerable<string> GetFilteredDnsSuffixes(this ISystemInformationProvider provider)
        {
            // Drops null, empty and single-dot suffixes, so {"corp.local", "", "."} becomes
            // {"corp.local"}. The filtering is lazy and runs when the result is enumerated.
            return provider.GetDnsSuffixes().Where(x => !string.IsNullOrEmpty(x) && x != ".");
        }

        /// <summary>
        /// Asks the default system proxy which proxy it would use for a fixed probe URI. GetProxy
        /// returns the URI itself when no proxy applies, so only a different address counts as
        /// enabled. A missing default proxy or any exception gives false.
        /// </summary>
        private static bool IsProxyEnabled()
        {
            try
            {
                var uri = new Uri("http://www.evsatix.com");
                var proxy = WebRequest.DefaultWebProxy?.GetProxy(uri);

                return proxy != null && proxy != uri;
            }
            catch (Exception ex)
            {
                Log.Info("Failed to get proxy info. " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Each provider call runs once, in initializer order, and an exception from any of them
        /// propagates to the caller.
        /// </summary>
        public static LoggableSystemInfoContract GetLoggableSystemInfoContract(this ISystemInformationProvider provider)
        {
            return new LoggableSystemInfoContract
            {
                Os = provider.OsInformation,
                Username = provider.GetCurrentUser(),
                IsAdmin = provider.IsAdmin(),
                IsElevated = provider.IsElevated(),
                ClientVersion = provider.GetClientVersion(),
                Locale = provider.GetLocale(),
                IsMultiUser = provider.IsMultiUser(),
                IsAlwaysOn = provider.IsAlwaysOn(),
                CustomClaims = provider.GetCustomClaims(),
                IsFirewallEnabled = provider.IsFirewallEnabled(),
                ProxyEnabled = IsProxyEnabled(),
            };
        }
    }
}
