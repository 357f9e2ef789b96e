using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Keysight.Gateways.VncSut
{
    /// <summary>
    /// Serves a system reached through its own VNC server.
    /// </summary>
    public class VncSutGateway : Keysight.Gateways.Gateway
    {
        /// <inheritdoc/>
        public override string ShortName => "vnc";

        /// <inheritdoc/>
        public override Type OptionsType => typeof(VncSutOptions);

        /// <inheritdoc/>
        public override void Configure(HostBuilderContext context, IServiceCollection services, Keysight.Gateways.GatewayConnectionOptions options)
        {
            throw new NotSupportedException($"The {this.ShortName} gateway cannot reach its device from this machine.");
        }
    }
}
