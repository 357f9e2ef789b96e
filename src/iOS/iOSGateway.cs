using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Keysight.Gateways.iOS
{
    /// <summary>
    /// Serves an iOS device reached through usbmuxd.
    /// </summary>
    public class iOSGateway : Keysight.Gateways.Gateway
    {
        /// <inheritdoc/>
        public override string ShortName => "ios";

        /// <inheritdoc/>
        public override Type OptionsType => typeof(iOSOptions);

        /// <inheritdoc/>
        public override void Configure(HostBuilderContext context, IServiceCollection services, Keysight.Gateways.GatewayConnectionOptions options)
        {
            throw new NotSupportedException($"The {this.ShortName} gateway cannot reach its device from this machine.");
        }

        /// <inheritdoc/>
        public override bool HasWebDriverSupport(Keysight.Gateways.GatewayConnectionOptions options) => true;
    }
}
