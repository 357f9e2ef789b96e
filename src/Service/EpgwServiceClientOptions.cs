/*
 * Replaces the default loopback Host with the address the web server actually listens on, once the
 * application has started. The constructor only registers UpdateHost on ApplicationStarted,
 * because the listen addresses are known only after startup; until then Host keeps its default.
 */
namespace Keysight.Gateways.Service;

using System;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Hosting;

/// <summary>
/// Defines options used in communicating with the gateway service API.
/// </summary>
public class EpgwServiceClientOptions : EpgwClientOptions
{
    private readonly IServer server;

    public EpgwServiceClientOptions(IServer server, IHostApplicationLifetime hostApplicationLifetime)
    {
        ArgumentNullException.ThrowIfNull(server, nameof(server));
        ArgumentNullException.ThrowIfNull(hostApplicationLifetime, nameof(hostApplicationLifetime));

        this.server = server;
        hostApplicationLifetime.ApplicationStarted.Register(this.UpdateHost);
    }

    private void UpdateHost()
    {
        var serverAddressesFeature = this.server?.Features.Get<IServerAddressesFeature>();
        if (serverAddressesFeature is not null &&
            serverAddressesFeature.Addresses.Count > 0 &&
            Uri.TryCreate(serverAddressesFeature.Addresses.First(), UriKind.Absolute, out var uri))
        {
            if (uri.HostNameType == UriHostNameType.IPv4 || uri.HostNameType == UriHostNameType.IPv6)
            {
                this.Host = IPAddress.Parse(uri.Host);
            }
        }
    }
}
