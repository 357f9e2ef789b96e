using System;
using Kaponata.iOS.DependencyInjection;
using Keysight.SauceLabs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quamotion.iOS.Instruments;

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
            ArgumentNullException.ThrowIfNull(services);
            var iosOptions = options as iOSOptions ?? throw new ArgumentException($"The options are not {nameof(iOSOptions)}.", nameof(options));

            services.AddAppleServices().AddInstruments().AddWebDriverProxy();
            services.AddSingleton<Keysight.Gateways.VncConnection>(sp => new iOSVncConnection(sp, iosOptions, iosOptions.ConnectionDisplayName ?? iosOptions.ConnectionName ?? this.ShortName));
        }

        /// <inheritdoc/>
        public override bool HasWebDriverSupport(Keysight.Gateways.GatewayConnectionOptions options) => true;
    }
}
