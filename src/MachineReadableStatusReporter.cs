/*
 * Writes a fixed sequence of JSON lines paced by the VNC context's completion tasks. It starts
 * with an info message and Connecting. After Connected come the ports and Ready, after Stopped
 * comes Disconnecting, and after Disconnected the final message.
 */
using System;
using System.CommandLine;
using System.Threading.Tasks;
using Spectre.Console;

namespace Keysight.Gateways
{
    /// <summary>
    /// Reports the status of the gateway as JSON messages on standard output, one per line.
    /// </summary>
    public class MachineReadableStatusReporter : StatusReporter
    {
        private readonly ConsoleWriter writer;

        /// <summary>
        /// Initializes a new instance of the <see cref="MachineReadableStatusReporter"/> class.
        /// </summary>
        public MachineReadableStatusReporter(Gateway gateway, GatewayOptions options, VncContext context, IAnsiConsole ansiConsole, IConsole console)
            : base(gateway, options, context, ansiConsole)
        {
            this.writer = new JsonConsoleWriter(console ?? throw new ArgumentNullException(nameof(console)));
        }

        /// <inheritdoc/>
        public override async Task StartReporting()
        {
            this.writer.Write(new EpgwInfoMessage());
            this.Write(EpgwConnectStatus.Connecting, "Connecting to your device");

            // Each await holds the report until the context completes that task, so the lines
            // always appear in this order whatever the gateway does meanwhile.
            await this.Context.Connected.Task.ConfigureAwait(false);
            // This is the only message that carries the VNC and WebDriver ports, and they are read
            // only after Connected has completed.
            this.writer.Write(new EpgwConnectionInformation()
            {
                Status = EpgwConnectStatus.Ready,
                VncPort = this.Context.GatewayPorts.VncPort,
                WebDriverPort = this.Context.GatewayPorts.WebDriverPort,
            });
            this.Write(EpgwConnectStatus.Ready, $"Listening at port {this.Context.GatewayPorts.VncPort}");

            await this.Context.Stopped.Task.ConfigureAwait(false);
            this.Write(EpgwConnectStatus.Disconnecting, "Shutting down your device");

            await this.Context.Disconnected.Task.ConfigureAwait(false);
            this.Write(EpgwConnectStatus.Disconnected, "Disconnected");
        }

        /// <summary>
        /// Every status change goes out as an EpgwProgressMessage with a readable text, through the
        /// same JSON writer as the other messages.
        /// </summary>
        private void Write(EpgwConnectStatus status, string message)
        {
            this.writer.Write(new EpgwProgressMessage() { Status = status, Message = message });
        }
    }
}
