namespace Keysight.Gateways
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Spectre.Console;

    /// <summary>
    /// Reports the progress of the gateway.
    /// </summary>
    public class StatusReporter
    {
        private readonly GatewayOptions options;
        private readonly Gateway gateway;

        /// <summary>
        /// Initializes a new instance of the <see cref="StatusReporter"/> class.
        /// </summary>
        /// <param name="gateway">
        /// The gateway.
        /// </param>
        /// <param name="options">
        /// The configured options.
        /// </param>
        /// <param name="context">
        /// The VNC context.
        /// </param>
        /// <param name="console">
        /// An <see cref="IAnsiConsole"/> to which status messages are written.
        /// </param>
        public StatusReporter(Gateway gateway, GatewayOptions options, VncContext context, IAnsiConsole console)
        {
            this.gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
            this.Console = console ?? throw new ArgumentNullException(nameof(console));
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.Context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StatusReporter"/> class.
        /// </summary>
        /// <remarks>
        /// Required for NSubstitute.
        /// </remarks>
        protected StatusReporter()
        {
        }

        /// <summary>
        /// Gets the gateway options.
        /// </summary>
        protected GatewayOptions Options => this.options;

        /// <summary>
        /// Gets the VNC context.
        /// </summary>
        protected VncContext Context { get; }

        /// <summary>
        /// Gets the console to use.
        /// </summary>
        protected IAnsiConsole Console { get; }

        /// <summary>
        /// Starts reporting status messages to the console.
        /// </summary>
        /// <returns>
        /// A <see cref="Task"/> which tracks the progress of the method. The task returns when
        /// the gateway is disconnected.
        /// </returns>
        public virtual Task StartReporting()
        {
            // The banner is rendered at a width of 80.
            Eggscii.Render(this.Console, 80);

            this.Console.WriteLine();

            this.Console.WriteLine("The Keysight Eggplant Gateway will initiate a connection to your device.");
            this.Console.WriteLine("You can use your device with Eggplant once a connection has been established.");
            this.Console.WriteLine("Hit CTRL+C to disconnect your device and exit the Keysight Eggplant Gateway.");
            this.Console.WriteLine();

            var columns = new List<ProgressColumn>()
            {
                new TaskDescriptionColumn(),
            };

            // The bar and elapsed-time columns are added only on an interactive terminal;
            // redirected output gets just the description text.
            if (this.Console.Profile.Out.IsTerminal)
            {
                columns.Add(new ProgressBarColumn());
                columns.Add(new ElapsedTimeColumn());
            }

            return this.Console.Progress().Columns(columns.ToArray()).StartAsync(async context =>
            {
                // Each step is indeterminate until its awaited event fires, and is then filled to
                // its maximum so it shows as complete.
                var connectingProgress = context.AddTask("[green]Connecting to your device[/]", true, 100);
                connectingProgress.IsIndeterminate = true;
                connectingProgress.StartTask();

                // The three awaits run in order: Connected, then Stopped, then Disconnected. The
                // returned task finishes only after Disconnected completes, and it never finishes
                // if any of those tasks is never completed.
                await this.Context.Connected.Task;
                connectingProgress.Increment(connectingProgress.MaxValue);
                connectingProgress.StopTask();

                var servingDescription = string.Empty;
                // Reverse VNC dials out to Eggplant Studio, so there is no local port to report.
                if (this.options.VncEndpoint.GatewayConnectionType == GatewayConnectionType.ReverseVnc)
                {
                    servingDescription = $"[green]Connected to Eggplant Studio[/]";
                }
                else
                {
                    var webDriverEndpoint = this.Options.WebDriverEndpoint;

                    // The WebDriver port is shown only when an endpoint exists and has a port;
                    // otherwise only the VNC port is listed.
                    if (webDriverEndpoint is null || !webDriverEndpoint.Port.HasValue)
                    {
                        servingDescription = $"[green]Listening at port {this.options.VncEndpoint.Port}[/]";
                    }
                    else
                    {
                        servingDescription = $"[green]Listening at port {this.options.VncEndpoint.Port} (VNC) and {this.options.WebDriverEndpoint.Port} (WebDriver)[/]";
                    }
                }

                var servingProgress = context.AddTask(servingDescription, true, 100);
                servingProgress.IsIndeterminate = true;
                servingProgress.StartTask();

                await this.Context.Stopped.Task;
                servingProgress.Increment(servingProgress.MaxValue);
                servingProgress.StopTask();

                var shuttingDownProgress = context.AddTask("[green]Shutting down your device[/]", true, 100);
                shuttingDownProgress.IsIndeterminate = true;
                shuttingDownProgress.StartTask();

                await this.Context.Disconnected.Task;
                shuttingDownProgress.Increment(shuttingDownProgress.MaxValue);
                shuttingDownProgress.StopTask();
            });
        }
    }
}
