/*
 * Registers TutorialVncConnection as the gateway's VncConnection, so the tutorial gateway serves
 * that connection's blank screen.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Keysight.Gateways.Tutorial
{
    /// <summary>
    /// Serves the tutorial screen of the default tutorial connection.
    /// </summary>
    public class TutorialGateway : Gateway
    {
        /// <inheritdoc/>
        public override string ShortName => "tutorial";

        /// <inheritdoc/>
        public override Type OptionsType => typeof(GatewayConnectionOptions);

        /// <inheritdoc/>
        public override void Configure(HostBuilderContext context, IServiceCollection services, GatewayConnectionOptions options)
        {
            ArgumentNullException.ThrowIfNull(services);
            // As a singleton, every resolution of VncConnection in this container gets the same
            // tutorial instance.
            services.AddSingleton<VncConnection, TutorialVncConnection>();
        }
    }
}
