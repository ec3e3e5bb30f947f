/*
 * View model of a VPN site built from SiteInfo, with three comparisons of different strength.
 * HasReachabilityChanged compares only Name and Unreachable, position by position. Equals compares
 * all seven properties, and AreSitesEqual inherits that through SequenceEqual. The == operator and
 * GetHashCode use only Connected, Name, EntitlementCount and TrafficMode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Vpn
{
    public class Site
    {
        public Site(SiteInfo siteInfo)
        {
            Name = siteInfo.SiteId;
            Gateway = siteInfo.GatewayName;
        }

        public string Name { get; }
        public string? Description { get; set; }
        public string? Gateway { get; set; }
        public bool Connected { get; set; }
        public bool Unreachable { get; set; }
        public int EntitlementCount { get; set; }
        public TrafficMode TrafficMode { get; set; }

        /// <summary>
        /// Sites are compared by index, so the same sites in a new order count as a change;
        /// differing counts are a change at once.
        /// </summary>
        public static bool HasReachabilityChanged(IReadOnlyList<Site> oldSites, IReadOnlyList<Site> newSites)
        {
            if (oldSites.Count != newSites.Count)
            {
                return true;
            }

            return oldSites
                .Zip(newSites, (oldSite, newSite) => (oldSite, newSite))
                .Any(x => x.oldSite.Name != x.newSite.Name || x.oldSite.Unreachable != x.newSite.Unreachable);
        }

        public static bool AreSitesEqual(IReadOnlyList<Site> a, IReadOnlyList<Site> b)
        {
            return a.SequenceEqual(b);
        }

        public static bool operator ==(Site? a, Site? b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (a is null || b is null)
            {
                return false;
            }

            // Ignores Unreachable, Description and Gateway, so a == b can be true while
            // a.Equals(b) is false.
            return a.Connected == b.Connected && a.Name == b.Name && a.EntitlementCount == b.EntitlementCount &&
                   a.TrafficMode == b.TrafficMode;
        }

        public static bool operator !=(Site? a, Site? b)
        {
            return !(a == b);
        }

        protected bool Equals(Site other)
        {
            return Name == other.Name && Connected == other.Connected && Unreachable == other.Unreachable &&
                   EntitlementCount == other.EntitlementCount && Description == other.Description &&
                   Gateway == other.Gateway && TrafficMode == other.TrafficMode;
        }

        public override bool Equals(object? obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Requires the exact runtime type, so a derived instance never equals a base Site.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((Site) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes the four fields used by ==, a subset of those in Equals, so objects equal
                // under Equals always share a hash; 397 is the multiplier mixing each field in.
                var hashCode = (Name != null ? Name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ Connected.GetHashCode();
                hashCode = (hashCode * 397) ^ EntitlementCount;
                hashCode = (hashCode * 397) ^ TrafficMode.GetHashCode();
                return hashCode;
            }
        }
    }
}
