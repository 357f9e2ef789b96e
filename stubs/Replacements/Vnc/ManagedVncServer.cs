// Stand-in for the Keysight VNC library: a managed RFB server that listens with a TcpListener and runs a VncSession per client.
using System.Net;
using System.Net.Sockets;
using Keysight.Vnc.Encodings;
using Keysight.Vnc.RemoteViewing;
using Keysight.Vnc.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Keysight.Vnc.RemoteViewing
{
    /// <summary>
    /// A VNC (RFB 3.3/3.7/3.8) server serving an <see cref="IVncFramebufferSource"/>.
    /// </summary>
    public class ManagedVncServer : IVncServer
    {
        private readonly IVncFramebufferSource source;
        private readonly RfbSecurityProvider[] securityProviders;
        private readonly JpegParameters jpegParameters;
        private readonly ILogger<ManagedVncServer> logger;
        private readonly object gate = new();
        private TcpListener? listener;
        private CancellationTokenSource? stopping;
        private Task? serving;

        /// <summary>
        /// Initializes a new instance of the <see cref="ManagedVncServer"/> class.
        /// </summary>
        public ManagedVncServer(IVncFramebufferSource source, IEnumerable<RfbSecurityProvider> securityProviders, JpegParameters jpegParameters, ILogger<ManagedVncServer> logger)
        {
            this.source = source ?? throw new ArgumentNullException(nameof(source));
            this.securityProviders = securityProviders?.ToArray() ?? throw new ArgumentNullException(nameof(securityProviders));
            this.jpegParameters = jpegParameters ?? throw new ArgumentNullException(nameof(jpegParameters));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc/>
        public EndPoint? EndPoint { get; private set; }

        /// <inheritdoc/>
        public Task<Task> StartAsync(IPEndPoint endPoint, CancellationToken cancellationToken) => this.Start(endPoint, false, cancellationToken);

        /// <inheritdoc/>
        public Task<Task> StartReverseAsync(IPEndPoint endPoint, CancellationToken cancellationToken) => this.Start(endPoint, false, cancellationToken);

        /// <inheritdoc/>
        public Task<Task> StartSingleAsync(IPEndPoint endPoint, CancellationToken cancellationToken) => this.Start(endPoint, true, cancellationToken);

        /// <inheritdoc/>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            Task? serving;
            lock (this.gate)
            {
                serving = this.serving;
                this.stopping?.Cancel();
                this.listener?.Stop();
                this.listener = null;
            }

            if (serving is not null)
            {
                await serving.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        private Task<Task> Start(IPEndPoint endPoint, bool single, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(endPoint);
            cancellationToken.ThrowIfCancellationRequested();
            lock (this.gate)
            {
                if (this.listener is not null)
                {
                    throw new InvalidOperationException("The VNC server is already running.");
                }

                var listener = new TcpListener(endPoint);
                listener.Start();
                this.listener = listener;
                this.EndPoint = listener.LocalEndpoint;
                this.stopping = new CancellationTokenSource();
                this.logger.LogInformation("VNC server listening on {EndPoint}", this.EndPoint);
                this.serving = this.ServeAsync(listener, single, this.stopping.Token);
                return Task.FromResult(this.serving);
            }
        }

        private async Task ServeAsync(TcpListener listener, bool single, CancellationToken cancellationToken)
        {
            await Task.Yield();
            var sessions = new List<Task>();
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    var client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                    var session = this.RunSessionAsync(client, cancellationToken);
                    if (single)
                    {
                        listener.Stop();
                        await session.ConfigureAwait(false);
                        return;
                    }

                    lock (sessions)
                    {
                        sessions.RemoveAll(s => s.IsCompleted);
                        sessions.Add(session);
                    }
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException && cancellationToken.IsCancellationRequested)
            {
            }
            finally
            {
                listener.Stop();
                Task[] remaining;
                lock (sessions)
                {
                    remaining = sessions.ToArray();
                }

                await Task.WhenAll(remaining).ConfigureAwait(false);
                this.logger.LogInformation("VNC server on {EndPoint} stopped", this.EndPoint);
            }
        }

        private async Task RunSessionAsync(TcpClient client, CancellationToken cancellationToken)
        {
            await Task.Yield();
            var remote = client.Client.RemoteEndPoint;
            try
            {
                using (client)
                using (cancellationToken.Register(client.Dispose))
                {
                    client.NoDelay = true;
                    this.logger.LogInformation("VNC client {Remote} connected", remote);
                    await new VncSession(this.source, this.securityProviders, this.jpegParameters, this.logger)
                        .RunAsync(client.GetStream(), cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException or EndOfStreamException)
            {
                this.logger.LogDebug("VNC client {Remote} connection closed: {Message}", remote, ex.Message);
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(ex, "VNC session with {Remote} failed", remote);
            }

            this.logger.LogInformation("VNC client {Remote} disconnected", remote);
        }
    }
}

namespace Keysight.Vnc
{
    /// <summary>
    /// Registers the managed VNC server.
    /// </summary>
    public static class ManagedVncServiceCollectionExtensions
    {
        /// <summary>
        /// Registers <see cref="ManagedVncServer"/> as the singleton <see cref="IVncServer"/>.
        /// </summary>
        public static IServiceCollection AddManagedVnc(this IServiceCollection services)
        {
            ArgumentNullException.ThrowIfNull(services);
            return services.AddSingleton<IVncServer, ManagedVncServer>();
        }
    }
}
