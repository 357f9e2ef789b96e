/*
 * Registers a FreeRDP-backed VncConnection for connections whose options are RdpOptions, under the
 * short name rdp.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Keysight.Gateways.Rdp
{
    /// <summary>
    /// Serves a remote desktop session.
    /// </summary>
    public class RdpGateway : Keysight.Gateways.Gateway
    {
        /// <inheritdoc/>
        public override string ShortName => "rdp";

        /// <inheritdoc/>
        public override Type OptionsType => typeof(RdpOptions);

        /// <inheritdoc/>
        public override void Configure(HostBuilderContext context, IServiceCollection services, Keysight.Gateways.GatewayConnectionOptions options)
        {
            ArgumentNullException.ThrowIfNull(services);
            // Options of another type fail the cast with InvalidCastException, while null passes
            // the cast and then throws ArgumentNullException.
            var rdpOptions = (RdpOptions)options ?? throw new ArgumentNullException(nameof(options));
            // The singleton receives the host lifetime when one is registered, so a session that
            // ends on its own can stop the application. Its scale stays at 0.
            services.AddSingleton<VncConnection>(provider => new RdpVncConnection(rdpOptions, provider.GetRequiredService<ILogger<RdpVncConnection>>(), provider.GetService<IHostApplicationLifetime>()));
        }
    }
}
