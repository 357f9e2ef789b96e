using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Keysight.Gateways.SingleSystem
{
    /// <summary>
    /// Serves a child session of this Windows system.
    /// </summary>
    public class SingleSystemGateway : Keysight.Gateways.Gateway
    {
        /// <inheritdoc/>
        public override string ShortName => "single-system";

        /// <inheritdoc/>
        public override Type OptionsType => typeof(SingleSystemOptions);

        /// <inheritdoc/>
        public override void Configure(HostBuilderContext context, IServiceCollection services, Keysight.Gateways.GatewayConnectionOptions options)
        {
            throw new NotSupportedException($"The {this.ShortName} gateway cannot reach its device from this machine.");
        }
    }
}
