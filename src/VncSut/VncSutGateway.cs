/*
 * Turns a connection's VncSutOptions into a VncSutConnection, registered as the singleton
 * VncConnection that the VNC server serves.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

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
            ArgumentNullException.ThrowIfNull(services);
            ArgumentNullException.ThrowIfNull(options);
            // This hard cast throws InvalidCastException when options is not a VncSutOptions.
            var vnc = (VncSutOptions)options;
            // The factory runs on first resolution. The name falls back from display name to
            // connection name to "vnc". The lifetime may be null, in which case a dropped server
            // connection is logged but does not stop the application.
            services.AddSingleton<VncConnection>(provider => new VncSutConnection(
                options.ConnectionDisplayName ?? options.ConnectionName ?? this.ShortName,
                vnc.Address,
                vnc.Password,
                provider.GetRequiredService<ILogger<VncSutConnection>>(),
                provider.GetService<IHostApplicationLifetime>()));
        }
    }
}
