using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Keysight.Gateways.Citrix
{
    /// <summary>
    /// Serves a Citrix application session.
    /// </summary>
    public class CitrixGateway : Keysight.Gateways.Gateway
    {
        /// <inheritdoc/>
        public override string ShortName => "citrix";

        /// <inheritdoc/>
        public override Type OptionsType => typeof(CitrixOptions);

        /// <inheritdoc/>
        public override void Configure(HostBuilderContext context, IServiceCollection services, Keysight.Gateways.GatewayConnectionOptions options)
        {
            throw new NotSupportedException($"The {this.ShortName} gateway cannot reach its device from this machine.");
        }
    }
}
