using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Keysight.Gateways.Appium
{
    /// <summary>
    /// Serves a device driven by an Appium server.
    /// </summary>
    public class AppiumGateway : Keysight.Gateways.Gateway
    {
        /// <inheritdoc/>
        public override string ShortName => "appium";

        /// <inheritdoc/>
        public override Type OptionsType => typeof(AppiumOptions);

        /// <inheritdoc/>
        public override void Configure(HostBuilderContext context, IServiceCollection services, Keysight.Gateways.GatewayConnectionOptions options)
        {
            throw new NotSupportedException($"The {this.ShortName} gateway cannot reach its device from this machine.");
        }

        /// <inheritdoc/>
        public override bool HasWebDriverSupport(Keysight.Gateways.GatewayConnectionOptions options) => true;
    }
}
