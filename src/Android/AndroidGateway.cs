using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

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
            throw new NotSupportedException($"The {this.ShortName} gateway cannot reach its device from this machine.");
        }
    }
}
