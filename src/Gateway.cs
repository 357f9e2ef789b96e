using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Keysight.Gateways
{
    /// <summary>
    /// Describes one kind of device or remote system the program can serve over VNC.
    /// </summary>
    public abstract class Gateway
    {
        /// <summary>
        /// Gets the name under which connections of this gateway are stored.
        /// </summary>
        public abstract string ShortName { get; }

        /// <summary>
        /// Gets the type of the connection options of this gateway.
        /// </summary>
        public abstract Type OptionsType { get; }

        /// <summary>
        /// Registers the services of this gateway, its <see cref="VncConnection"/> included.
        /// </summary>
        public abstract void Configure(HostBuilderContext context, IServiceCollection services, GatewayConnectionOptions options);

        /// <summary>
        /// Adds middleware of this gateway to the WebDriver endpoint.
        /// </summary>
        public virtual void ConfigureApp(IApplicationBuilder app)
        {
        }

        /// <summary>
        /// Returns whether a connection of this gateway serves a WebDriver endpoint.
        /// </summary>
        public virtual bool HasWebDriverSupport(GatewayConnectionOptions options)
        {
            return false;
        }
    }
}
