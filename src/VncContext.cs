using System;
using System.Threading.Tasks;
using Keysight.Gateways.WebDriver;
using Keysight.Vnc.RemoteViewing;
using Microsoft.Extensions.DependencyInjection;

namespace Keysight.Gateways
{
    /// <summary>
    /// Shares the state of a running gateway between the worker, the VNC server and the status reporters.
    /// </summary>
    public class VncContext
    {
        /// <summary>
        /// Gets a task source that completes once the gateway is connected and listening.
        /// </summary>
        public TaskCompletionSource Connected { get; } = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Gets a task source that completes when the gateway starts to stop.
        /// </summary>
        public TaskCompletionSource Stopped { get; } = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Gets a task source that completes once the gateway has disconnected.
        /// </summary>
        public TaskCompletionSource Disconnected { get; } = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Gets the ports on which the gateway listens.
        /// </summary>
        public GatewayPorts GatewayPorts { get; } = new GatewayPorts();

        /// <summary>
        /// Gets or sets the WebDriver session of the device, if any.
        /// </summary>
        public WebDriverSession? WebDriverSession { get; set; }
    }

    /// <summary>
    /// The ports on which a gateway listens.
    /// </summary>
    public class GatewayPorts
    {
        /// <summary>
        /// Gets or sets the VNC port.
        /// </summary>
        public int? VncPort { get; set; }

        /// <summary>
        /// Gets or sets the WebDriver port.
        /// </summary>
        public int? WebDriverPort { get; set; }
    }

    /// <summary>
    /// Registers the <see cref="VncContext"/>.
    /// </summary>
    public static class VncContextServiceCollectionExtensions
    {
        /// <summary>
        /// Registers <paramref name="context"/>, and the gateway's <see cref="VncConnection"/> as the screen the VNC server serves.
        /// </summary>
        public static IServiceCollection AddVncContext(this IServiceCollection services, VncContext context)
        {
            ArgumentNullException.ThrowIfNull(services);
            ArgumentNullException.ThrowIfNull(context);

            return services
                .AddSingleton(context)
                .AddSingleton<IVncFramebufferSource>(sp => sp.GetRequiredService<VncConnection>());
        }
    }
}
