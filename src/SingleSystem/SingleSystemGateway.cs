using System;
using Keysight.Gateways.Rdp;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Keysight.Gateways.SingleSystem
{
    /// <summary>
    /// Serves a child session of this Windows system.
    /// </summary>
    public class SingleSystemGateway : Keysight.Gateways.Gateway
    {
        /// <summary>
        /// The setting that points the connection at another RDP port of this machine (for testing).
        /// </summary>
        public const string PortVariable = "EPGW_SINGLE_SYSTEM_PORT";

        /// <inheritdoc/>
        public override string ShortName => "single-system";

        /// <inheritdoc/>
        public override Type OptionsType => typeof(SingleSystemOptions);

        /// <inheritdoc/>
        public override void Configure(HostBuilderContext context, IServiceCollection services, Keysight.Gateways.GatewayConnectionOptions options)
        {
            ArgumentNullException.ThrowIfNull(services);
            var single = (SingleSystemOptions)options ?? throw new ArgumentNullException(nameof(options));

            // The RDP connection to this machine: the child session on Windows, the local RDP server elsewhere.
            var rdp = new RdpOptions
            {
                GatewayName = single.GatewayName,
                ConnectionName = single.ConnectionName,
                ConnectionDisplayName = single.ConnectionDisplayName,
                ServerHostname = "127.0.0.1",
                ServerPort = new GatewayEnvironmentVariables().GetIntValue(PortVariable) ?? 3389,
                Username = single.Username,
                Password = single.Password,
                Domain = single.Domain,
                Resolution = single.Resolution,
                RdpRdpSecurity = true,
                RdpTlsSecurity = true,
                RdpNlaSecurity = true,
                RdpAuthentication = true,
                RdpNegotiateSecurity = true,
                RdpIgnoreCertificate = true,
                RdpNumOfMonitors = 1,
            };
            services.AddSingleton<VncConnection>(provider => new RdpVncConnection(rdp, provider.GetRequiredService<ILogger<RdpVncConnection>>(), provider.GetService<IHostApplicationLifetime>(), single.Scale));
        }
    }
}
