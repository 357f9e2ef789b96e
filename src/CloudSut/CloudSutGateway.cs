/*
 * Registers the cloud-sut connection as one shared VncConnection, built as a CloudSutConnection
 * when the container first resolves it. It is given the first set name, the DAI client settings, a
 * named HTTP client, a logger and the host lifetime.
 */
using System;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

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
            ArgumentNullException.ThrowIfNull(services);
            ArgumentNullException.ThrowIfNull(options);
            // The cast throws InvalidCastException for options of another type. When no DaiOptions
            // were set, a new DaiClientOptions with all properties null is used.
            var dai = ((CloudSutOptions)options).DaiOptions ?? new DaiClientOptions();
            // GetRequiredService throws if no HTTP client factory or logger is registered, while
            // GetService leaves the lifetime null when none is registered.
            services.AddSingleton<VncConnection>(provider => new CloudSutConnection(
                options.ConnectionDisplayName ?? options.ConnectionName ?? this.ShortName,
                dai,
                provider.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(CloudSutConnection)),
                provider.GetRequiredService<ILogger<CloudSutConnection>>(),
                provider.GetService<IHostApplicationLifetime>()));
        }
    }
}
