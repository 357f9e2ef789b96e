using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Keysight.Gateways.CloudSut
{
    /// <summary>
    /// Serves a cloud system handed out by a DAI server.
    /// </summary>
    public class CloudSutGateway : Keysight.Gateways.Gateway
    {
        /// <inheritdoc/>
        public override string ShortName => "cloud-sut";

        /// <inheritdoc/>
        public override Type OptionsType => typeof(CloudSutOptions);

        /// <inheritdoc/>
        public override void Configure(HostBuilderContext context, IServiceCollection services, Keysight.Gateways.GatewayConnectionOptions options)
        {
            throw new NotSupportedException($"The {this.ShortName} gateway cannot reach its device from this machine.");
        }
    }
}
