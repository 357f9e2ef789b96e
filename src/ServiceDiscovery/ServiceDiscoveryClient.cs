using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Makaretu.Dns;

namespace Keysight.Gateways.ServiceDiscovery
{
    /// <summary>
    /// Announces services over multicast DNS (Bonjour).
    /// </summary>
    public class ServiceDiscoveryClient : IDisposable
    {
        private Makaretu.Dns.ServiceDiscovery? serviceDiscovery;

        /// <summary>
        /// Registers a service instance and answers queries for it until disposed.
        /// </summary>
        public virtual void Register(string name, string type, string domain, string host, ushort port, IList<string> txt, uint interfaceIndex, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(name);
            ArgumentNullException.ThrowIfNull(type);
            ArgumentNullException.ThrowIfNull(txt);

            // The instance name may not contain dots or colons in a DNS label.
            var profile = new ServiceProfile(name.Replace(':', '-'), type, port);
            foreach (var entry in txt.Select(t => t.Split('=', 2)))
            {
                profile.AddProperty(entry[0], entry.Length > 1 ? entry[1] : string.Empty);
            }

            this.serviceDiscovery ??= new Makaretu.Dns.ServiceDiscovery();
            this.serviceDiscovery.Advertise(profile);
            this.serviceDiscovery.Announce(profile);
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            this.serviceDiscovery?.Dispose();
            this.serviceDiscovery = null;
            GC.SuppressFinalize(this);
        }
    }
}
