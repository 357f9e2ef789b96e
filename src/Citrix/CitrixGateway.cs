/*
 * Registers the Citrix connection with the host after checking that the process runs on Windows;
 * the connection also gets the host lifetime, which it uses to stop the application when the
 * Citrix session ends.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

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
            ArgumentNullException.ThrowIfNull(services);
            // A null options object throws ArgumentNullException; options of another type fail the
            // cast with InvalidCastException.
            var citrixOptions = (CitrixOptions)options ?? throw new ArgumentNullException(nameof(options));
            // Checked at configuration time, so a non-Windows host fails before it registers any
            // connection.
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException($"The {this.ShortName} gateway needs Windows and the Citrix Workspace client.");
            }

            services.AddSingleton<Keysight.Gateways.VncConnection>(sp => new CitrixVncConnection(
                citrixOptions,
                sp.GetRequiredService<ILogger<CitrixVncConnection>>(),
                sp.GetRequiredService<IHostApplicationLifetime>()));
        }
    }
}
