using System;
using System.IO.Abstractions;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Keysight.Gateways.ServiceDiscovery;
using Keysight.Gateways.Telemetry;
using Keysight.Vnc.RemoteViewing;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Keysight.Gateways
{
    /// <summary>
    /// A background worker that runs the <see cref="IVncServer"/>.
    /// </summary>
    public class GatewayWorker : IHostedService
    {
        /// <summary>
        /// The <see cref="Gateway"/> that provides information about the current
        /// gateway implementation.
        /// </summary>
        private readonly Gateway gateway;

        /// <summary>
        /// The <see cref="ITelemetryClient"/> that forwards events to telemetry servers.
        /// </summary>
        private readonly ITelemetryClient telemetryClient;

        /// <summary>
        /// Options provided to EPGW at startup.
        /// </summary>
        private readonly GatewayOptions options;

        /// <summary>
        /// A <see cref="VncConnection"/> that handles the VNC protocol handshake.
        /// </summary>
        private readonly VncConnection connection;

        /// <summary>
        /// The <see cref="ILogger"/> to which log messages should be sent.
        /// </summary>
        private readonly ILogger<GatewayWorker> logger;

        /// <summary>
        /// Provides application lifetime events for the EPGW command line program.
        /// </summary>
        private readonly IHostApplicationLifetime hostApplicationLifetime;

        /// <summary>
        /// An <see cref="IServiceProvider"/> that allows the <see cref="StartAsync(CancellationToken)"/> method
        /// to retrieve services that were registered with dependency injection.
        /// </summary>
        private readonly IServiceProvider serviceProvider;

        /// <summary>
        /// The <see cref="VncContext"/> allows <see cref="Gateway"/>, <see cref="IVncServer"/>
        /// to communicate.
        /// </summary>
        private readonly VncContext context;

        /// <summary>
        /// The <see cref="IVncServer"/> that responds to client requests.
        /// </summary>
        private IVncServer server;

        /// <summary>
        /// Provides status updates.
        /// </summary>
        private StatusReporter statusReporter;

        /// <summary>
        /// Allows us to register the EPGW VNC endpoint for service discovery.
        /// </summary>
        private ServiceDiscoveryClient? discoveryClient;

        /// <summary>
        /// Initializes a new instance of the <see cref="GatewayWorker"/> class.
        /// </summary>
        /// <param name="server">
        /// An <see cref="IVncServer"/> that accepts connections from VNC clients.
        /// </param>
        /// <param name="connection">
        /// A <see cref="VncConnection"/> that handles communications with the gateway.
        /// </param>
        /// <param name="context">
        /// The <see cref="VncContext"/> that is used to communicate the status of the worker.
        /// </param>
        /// <param name="gateway">
        /// The <see cref="Gateway"/> that is being executed by this instance of EPGW.
        /// </param>
        /// <param name="options">
        /// The options provided to EPGW at startup time.
        /// </param>
        /// <param name="telemetryClient">
        /// An implementation of the <see cref="ITelemetryClient"/> interface that forwards
        /// events to telemetry servers.
        /// </param>
        /// <param name="hostApplicationLifetime">
        /// The <see cref="IHostApplicationLifetime"/> that allows the background
        /// service to shut down the application.
        /// </param>
        /// <param name="serviceProvider">
        /// An <see cref="IServiceProvider"/> that allows the <see cref="StartAsync(CancellationToken)"/> method
        /// to retrieve services that were registered with dependency injection.
        /// </param>
        /// <param name="statusReporter">
        /// Reports status events to support services and telemetry.
        /// </param>
        /// <param name="logger">
        /// A <see cref="ILogger"/> to which log messages will be written.
        /// </param>
        public GatewayWorker(IVncServer server, VncConnection connection, VncContext context, Gateway gateway, GatewayOptions options, ITelemetryClient telemetryClient, IHostApplicationLifetime hostApplicationLifetime, IServiceProvider serviceProvider, StatusReporter statusReporter, ILogger<GatewayWorker> logger)
        {
            this.telemetryClient = telemetryClient ?? throw new ArgumentNullException(nameof(telemetryClient));
            this.gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
            this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
            this.server = server ?? throw new ArgumentNullException(nameof(server));
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.hostApplicationLifetime = hostApplicationLifetime ?? throw new ArgumentNullException(nameof(hostApplicationLifetime));
            this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.statusReporter = statusReporter ?? throw new ArgumentNullException(nameof(statusReporter));
            this.context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// Starts background workers that process requests from VNC and WebDriver clients
        /// and pass them on to the gateway.
        /// </summary>
        /// <param name="cancellationToken">
        /// A <see cref="CancellationToken"/> that can be used to cancel the work.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/> which represents the asynchronous operation.
        /// </returns>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // Status reporting starts before the telemetry call and the VNC handshake, so a
            // failure in either step still happens while reporting is running.
            this.statusReporter.StartReporting();

            await this.telemetryClient.SendTelemetryEvent(
                new GatewayLaunchEvent(new EggplantEnvironment(new FileSystem(), NullLogger<EggplantEnvironment>.Instance))
                {
                    GatewayName = this.gateway.ShortName,
                });

            // The gateway connection is set up before the server starts listening, so clients are
            // not accepted until the gateway is available.
            await this.connection.Connect(cancellationToken)
                .ConfigureAwait(false);

            // Port.Value throws if no port came from either the command line or the environment.
            // IPAddress.Parse also throws on a host name, so the address must be a literal IP.
            var endPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(this.options.VncEndpoint.Address), this.options.VncEndpoint.Port.Value);

            switch (this.options.VncEndpoint.GatewayConnectionType)
            {
                // Each start call returns a task that finishes when the server stops serving. Its
                // continuation stops the whole application, so the process ends when the VNC
                // server ends.
                case GatewayConnectionType.ReverseVnc:
                    (await server.StartReverseAsync(endPoint, cancellationToken).ConfigureAwait(false))
                        .ContinueWith(
                            task => this.hostApplicationLifetime.StopApplication(),
                            TaskScheduler.Default);
                    break;
                case GatewayConnectionType.Vnc:
                    (await server.StartAsync(endPoint, cancellationToken))
                        .ContinueWith(
                            task => this.hostApplicationLifetime.StopApplication(),
                            TaskScheduler.Default);
                    break;
                case GatewayConnectionType.SingleVnc:
                    (await server.StartSingleAsync(endPoint, cancellationToken).ConfigureAwait(false))
                        .ContinueWith(
                            task => this.hostApplicationLifetime.StopApplication(),
                            TaskScheduler.Default);
                    break;
            }

            // A requested port of 0 lets the operating system choose one. The real port is read
            // back so that discovery and GatewayPorts report the port in actual use.
            if (this.options.VncEndpoint.Port == 0 && this.server.EndPoint is System.Net.IPEndPoint serverEndpoint)
            {
                // Use the endpoint allocated by the operating system.
                this.options.VncEndpoint.Port = serverEndpoint.Port;
            }

            // The ASP.NET server addresses are only known after the host has fully started. This
            // work is therefore deferred to ApplicationStarted instead of running inside
            // StartAsync.
            this.hostApplicationLifetime.ApplicationStarted.Register(
                () =>
                {
                    var serverAddressFeature = this.serviceProvider.GetService<Microsoft.AspNetCore.Hosting.Server.IServer>()
                        ?.Features.Get<IServerAddressesFeature>();

                    if (this.options.WebDriverEndpoint != null)
                    {
                        if (this.options.WebDriverEndpoint.Port == 0 && serverAddressFeature != null && serverAddressFeature.Addresses.Count == 1)
                        {
                            var webDriverUri = new Uri(serverAddressFeature.Addresses.Single());

                            this.options.WebDriverEndpoint.Port = webDriverUri.Port;

                            if (this.options.WebDriverEndpoint != null && this.options.WebDriverEndpoint.Port != null)
                            {
                                this.context.GatewayPorts.WebDriverPort = this.options.WebDriverEndpoint.Port;
                            }
                        }
                    }

                    if (this.options.Bonjour)
                    {
                        this.discoveryClient = this.serviceProvider.GetRequiredService<ServiceDiscoveryClient>();

#pragma warning disable SA1011 // Closing square bracket '[' should be followed by a space
                        // The service name includes the process id, so several gateways on one
                        // machine register under distinct names.
                        this.discoveryClient.Register(
                            $"epgw:{System.Diagnostics.Process.GetCurrentProcess().Id}",
                            "_rfb._tcp",
                            "local.",
                            string.Empty,
                            (ushort)(this.options.VncEndpoint.Port ?? endPoint.Port),
                            [],
                            0,
                            CancellationToken.None);
#pragma warning restore SA1011 // Closing square bracket '[' should be followed by a space
                    }

                    // Connected is completed only after the ports and discovery registration are
                    // set, so anything waiting on it sees final values.
                    this.context.Connected.SetResult();
                });

            // This records the VNC port right away. The WebDriver port set here may be replaced in
            // the ApplicationStarted callback if it was 0.
            if (this.options.VncEndpoint.Port != null)
            {
                this.context.GatewayPorts.VncPort = this.options.VncEndpoint.Port;
            }

            if (this.options.WebDriverEndpoint != null)
            {
                if (this.options.WebDriverEndpoint.Port != null)
                {
                    this.context.GatewayPorts.WebDriverPort = this.options.WebDriverEndpoint.Port;
                }
            }
        }

        /// <summary>
        /// Stops the processing of client and gateway requests.
        /// </summary>
        /// <param name="cancellationToken">
        /// A <see cref="CancellationToken"/> that can be used to cancel the work.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/> which represents the asynchronous operation.
        /// </returns>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Stopped is signalled before shutdown begins. Disconnected is signalled only after
            // both the server and the gateway connection have stopped.
            this.context.Stopped.SetResult();

            // Shutdown uses CancellationToken.None so that the host's stop timeout cannot cut off
            // the server and disconnect steps partway through.
            await this.server.StopAsync(CancellationToken.None);
            await this.connection.Disconnect(CancellationToken.None);

            this.context.Disconnected.SetResult();

            // The discovery client is null unless Bonjour registration ran.
            this.discoveryClient?.Dispose();
        }
    }
}
