using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Keysight.SauceLabs.Devices
{
    /// <summary>
    /// Serves a Sauce Labs emulator session.
    /// </summary>
    public class SauceEmulatorGateway : Keysight.Gateways.Gateway
    {
        /// <inheritdoc/>
        public override string ShortName => "sauce-emulator";

        /// <inheritdoc/>
        public override Type OptionsType => typeof(Keysight.Gateways.WebDriver.SauceDeviceGatewayOptions<SauceDesiredDeviceCapabilities>);

        /// <inheritdoc/>
        public override void Configure(HostBuilderContext context, IServiceCollection services, Keysight.Gateways.GatewayConnectionOptions options)
        {
            throw new NotSupportedException($"The {this.ShortName} gateway cannot reach its device from this machine.");
        }

        /// <inheritdoc/>
        public override bool HasWebDriverSupport(Keysight.Gateways.GatewayConnectionOptions options) => true;
    }
}
