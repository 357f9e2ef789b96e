namespace Keysight.Gateways
{
    using System;
    using System.CommandLine;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// A service which monitors standard input, and stops the gateway when the input
    /// has been closed.
    /// </summary>
    public class StandardInputService : BackgroundService
    {
        private readonly IConsole console;
        private readonly ILogger logger;
        private readonly IHostApplicationLifetime hostApplicationLifetime;

        /// <summary>
        /// Initializes a new instance of the <see cref="StandardInputService"/> class.
        /// </summary>
        /// <param name="console">
        /// The console.
        /// </param>
        /// <param name="hostApplicationLifetime">
        /// The host application lifetime.
        /// </param>
        /// <param name="logger">
        /// A logging service.
        /// </param>
        public StandardInputService(IConsole console, IHostApplicationLifetime hostApplicationLifetime, ILogger<StandardInputService> logger)
        {
            this.console = console ?? throw new ArgumentNullException(nameof(console));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.hostApplicationLifetime = hostApplicationLifetime ?? throw new ArgumentNullException(nameof(hostApplicationLifetime));
        }

        /// <summary>
        /// Opens the standard input stream.
        /// </summary>
        /// <returns>
        /// A <see cref="Stream"/> which represents the standard input.
        /// </returns>
        public virtual Stream OpenStandardInput()
        {
            return System.Console.OpenStandardInput();
        }

        /// <inheritdoc/>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // When input is not redirected there is nothing to watch, so the service ends at once
            // without stopping the host.
            if (this.console.IsInputRedirected)
            {
                this.logger.LogInformation("The console input is redirected.");

                using (var stream = this.OpenStandardInput())
                {
                    // A one-byte buffer is enough because the content is ignored; the loop only
                    // waits for the zero-length read that marks end of input.
                    var buffer = new byte[1];
                    int read;
                    // The cancellation check runs only after a read completes and the token is
                    // never passed to ReadAsync, so a stop request does not unblock a pending
                    // read.
                    while ((read = await stream.ReadAsync(buffer)) != 0 && !stoppingToken.IsCancellationRequested)
                    {
                        this.logger.LogInformation($"Got {read} from standard input.");
                    }
                }

                // This point is also reached when the loop ends through cancellation, so
                // StopApplication is called on a normal host shutdown as well.
                this.logger.LogInformation("Exiting due to end of standard input.");

                // Signal our hosting service to shut down.
                this.hostApplicationLifetime.StopApplication();
            }

            this.logger.LogInformation("Standard input service ended.");
        }
    }
}
