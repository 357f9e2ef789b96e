using System;
using Microsoft.Extensions.DependencyInjection;
using Yarp.ReverseProxy.Configuration;

namespace Keysight.Gateways.WebDriver
{
    /// <summary>
    /// Registers a reverse proxy configuration that gateways update at run time.
    /// </summary>
    public static class ReverseProxyBuilderExtensions
    {
        /// <summary>
        /// Registers an empty <see cref="InMemoryConfigProvider"/>; a gateway routes its WebDriver session through it by calling Update.
        /// </summary>
        public static IReverseProxyBuilder LoadFromMemory(this IReverseProxyBuilder builder)
        {
            ArgumentNullException.ThrowIfNull(builder);

            var provider = new InMemoryConfigProvider(Array.Empty<RouteConfig>(), Array.Empty<ClusterConfig>());
            builder.Services.AddSingleton(provider);
            builder.Services.AddSingleton<IProxyConfigProvider>(provider);
            return builder;
        }
    }
}
