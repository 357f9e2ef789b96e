/*
 * Registers the Android connection with the host: Configure checks the options and adds one
 * AndroidVncConnection as the VncConnection singleton, built on first request from these options
 * and a logger.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Keysight.Gateways.Android
{
    /// <summary>
    /// Serves an Android device reached through adb.
    /// </summary>
    public class AndroidGateway : Keysight.Gateways.Gateway
    {
        /// <inheritdoc/>
        public override string ShortName => "android";

        /// <inheritdoc/>
        public override Type OptionsType => typeof(AndroidOptions);

        /// <inheritdoc/>
        public override void Configure(HostBuilderContext context, IServiceCollection services, Keysight.Gateways.GatewayConnectionOptions options)
        {
            ArgumentNullException.ThrowIfNull(services);
            // A null or non-Android options object fails here with ArgumentException, before
            // anything is registered.
            var androidOptions = options as AndroidOptions ?? throw new ArgumentException("The options are not Android options.", nameof(options));
            services.AddSingleton<VncConnection>(sp => new AndroidVncConnection(androidOptions, sp.GetRequiredService<ILogger<AndroidVncConnection>>()));
        }
    }
}
