using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Keysight.Gateways.Screenshot
{
    /// <summary>
    /// Serves a still image (PNG or JPEG) as the screen of a system under test.
    /// </summary>
    public class ScreenshotGateway : Gateway
    {
        /// <inheritdoc/>
        public override string ShortName => "screenshot";

        /// <inheritdoc/>
        public override Type OptionsType => typeof(ScreenshotOptions);

        /// <inheritdoc/>
        public override void Configure(HostBuilderContext context, IServiceCollection services, GatewayConnectionOptions options)
        {
            ArgumentNullException.ThrowIfNull(services);
            services.AddSingleton<VncConnection>(new ScreenshotVncConnection((ScreenshotOptions)options));
        }
    }
}
