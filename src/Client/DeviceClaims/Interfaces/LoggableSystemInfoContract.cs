/*
 * Snapshot of facts about the device, covering OS, user and privilege flags, locale, firewall and
 * proxy state, and custom claims. It is filled once through init-only properties and cannot be
 * changed afterwards.
 */
using System.Collections.Generic;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public class LoggableSystemInfoContract
    {
        public Os Os { get; init; }
        public string Username { get; init; }
        public bool IsAdmin { get; init; }
        public bool IsElevated { get; init; }
        public string ClientVersion { get; init; }
        public string Locale { get; init; }
        public bool IsMultiUser { get; init; }
        public bool IsAlwaysOn { get; init; }
        public Dictionary<string, object> CustomClaims { get; init; }
        public bool IsFirewallEnabled { get; init; }
        public bool ProxyEnabled { get; init; }
    }
}
