using System;
using System.Threading;
using System.Threading.Tasks;
using Keysight.Vnc.RemoteViewing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Keysight.Gateways.VncSut
{
    /// <summary>
    /// Serves the screen of a system under test through its own VNC server and passes the input on to it.
    /// </summary>
    public class VncSutConnection : VncConnection
    {
        private readonly ILogger logger;
        private readonly IHostApplicationLifetime? lifetime;
        private readonly CancellationTokenSource stopping = new();
        private VncClient? client;
        private Task reading = Task.CompletedTask;

        /// <summary>
        /// Initializes a new instance of the <see cref="VncSutConnection"/> class. The application stops when the
        /// VNC server closes the connection.
        /// </summary>
        public VncSutConnection(string name, string? address, string? password, ILogger logger, IHostApplicationLifetime? lifetime)
        {
            this.Name = name ?? throw new ArgumentNullException(nameof(name));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.Address = address;
            this.Password = password;
            this.lifetime = lifetime;
        }

        /// <inheritdoc/>
        public override string Name { get; }

        /// <summary>
        /// Gets or sets the address of the VNC server, "host" or "host:port".
        /// </summary>
        protected string? Address { get; set; }

        /// <summary>
        /// Gets or sets the VNC authentication password.
        /// </summary>
        protected string? Password { get; set; }

        /// <summary>
        /// Connects to the VNC server, reads its screen and keeps it up to date.
        /// </summary>
        public override async Task Connect(CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(this.Address))
            {
                throw new InvalidOperationException("The connection has no VNC server address.");
            }

            this.client = await VncClient.ConnectAsync(this.Address, this.Password, cancellationToken).ConfigureAwait(false);
            this.logger.LogInformation("Connected to VNC server '{Name}' at {Address} ({Width}x{Height})", this.client.Name, this.Address, this.client.Width, this.client.Height);
            this.reading = this.Read(this.client, this.stopping.Token);
        }

        /// <summary>
        /// Stops reading and closes the connection to the VNC server.
        /// </summary>
        public override async Task Disconnect(CancellationToken cancellationToken)
        {
            await this.stopping.CancelAsync().ConfigureAwait(false);
            this.client?.Dispose();
            await this.reading.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }

        /// <inheritdoc/>
        public override VncFramebuffer Capture() => this.client?.Framebuffer ?? throw new InvalidOperationException("The VNC connection is not connected.");

        /// <inheritdoc/>
        public override void HandlePointer(int x, int y, int buttonMask) => this.client?.SendPointer(x, y, buttonMask);

        /// <inheritdoc/>
        public override void HandleKey(bool down, uint keySym) => this.client?.SendKey(down, keySym);

        private async Task Read(VncClient client, CancellationToken cancellationToken)
        {
            try
            {
                await client.RunAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                this.logger.LogError("The connection to the VNC server at {Address} ended: {Message}", this.Address, ex.Message);
                this.lifetime?.StopApplication();
            }
        }
    }
}
