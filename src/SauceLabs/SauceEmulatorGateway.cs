using System;
using Keysight.Gateways.WebDriver;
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
        public override Type OptionsType => typeof(SauceDeviceGatewayOptions<SauceDesiredDeviceCapabilities>);

        /// <inheritdoc/>
        public override void Configure(HostBuilderContext context, IServiceCollection services, Keysight.Gateways.GatewayConnectionOptions options)
        {
            ArgumentNullException.ThrowIfNull(services);
            var emulatorOptions = options as SauceDeviceGatewayOptions<SauceDesiredDeviceCapabilities> ?? throw new ArgumentException("The options are not Sauce Labs emulator options.", nameof(options));
            var capabilities = emulatorOptions.Capabilities ?? new SauceDesiredDeviceCapabilities();

            services.AddSauceClient(emulatorOptions.ClientOptions);
            services.AddSingleton<Keysight.Gateways.VncConnection>(sp => new SauceVncConnection(
                sp,
                emulatorOptions.ConnectionDisplayName ?? emulatorOptions.ConnectionName ?? this.ShortName,
                SauceDeviceGateway.GetCapabilities(emulatorOptions),
                SauceDeviceGateway.IsNativeApp(capabilities) ? null : capabilities.Url,
                null,
                touch: true));
        }

        /// <inheritdoc/>
        public override bool HasWebDriverSupport(Keysight.Gateways.GatewayConnectionOptions options) => true;
    }
}
