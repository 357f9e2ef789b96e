/*
 * Runs one epgw gateway process for a connection and turns its machine-readable output into
 * connection status. Start builds the command line and environment and hands them to Run. Run
 * launches the process through the factory, starts one reader each for standard output and
 * standard error, and waits on the running signal. ReadOutput parses each JSON message, updates
 * the shared Connection object and pushes it through ConnectionClient.UpdateConnection, and
 * completes the running and stopping signals that Start and Stop await. Stop asks the process to
 * close, escalating to a kill after the timeout.
 */
namespace Keysight.Gateways.Service;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Net;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Gateways;
using Microsoft.Extensions.Logging;

public class EpgwClient : GatewayClient
{
    /// <summary>
    /// Stream identifiers passed to ReadOutput; only the STDOUT reader decides failure at end of
    /// stream and completes the running and stopping signals.
    /// </summary>
    private const string STDOUT = "stdOut";
    private const string STDERR = "stdErr";

    private readonly EpgwProcessFactory epgwProcessFactory;
    private readonly ConnectionClient connectionClient;
    private readonly EggplantEnvironment eggplantEnvironment;
    private readonly IFileSystem fileSystem;
    private readonly EpgwClientOptions clientOptions;
    private readonly ILogger<EpgwClient> logger;

    /// <summary>
    /// One-shot signals: running completes once a message moves the phase outside Stopped and
    /// Failed, or when standard output ends; stopping completes on a disruption message or when
    /// standard output ends. Neither is ever reset, so, together with the process check in Start,
    /// an instance serves a single process run.
    /// </summary>
    private readonly TaskCompletionSource running = new();
    private readonly TaskCompletionSource stopping = new();

    /// <summary>
    /// Set only by Run and never cleared; Start refuses to run while it is set, and Stop and
    /// CloseProcess rely on it being set.
    /// </summary>
    private EpgwProcess? process;
    private Task? readStandardOutputTask;
    private Task? readStandardErrorTask;

    public EpgwClient(ConnectionClient connectionClient, EggplantEnvironment environment, IFileSystem fileSystem, EpgwClientOptions clientOptions, ILogger<EpgwClient> logger)
        : this(connectionClient, new EpgwProcessFactory(), environment, fileSystem, clientOptions, logger)
    {
    }

    public EpgwClient(ConnectionClient connectionClient, EpgwProcessFactory epgwProcessFactory, EggplantEnvironment eggplantEnvironment, IFileSystem fileSystem, EpgwClientOptions clientOptions, ILogger<EpgwClient> logger)
    {
        ArgumentNullException.ThrowIfNull(epgwProcessFactory, nameof(epgwProcessFactory));
        ArgumentNullException.ThrowIfNull(connectionClient, nameof(connectionClient));
        ArgumentNullException.ThrowIfNull(eggplantEnvironment, nameof(eggplantEnvironment));
        ArgumentNullException.ThrowIfNull(fileSystem, nameof(fileSystem));
        ArgumentNullException.ThrowIfNull(clientOptions, nameof(clientOptions));
        ArgumentNullException.ThrowIfNull(logger, nameof(logger));

        this.epgwProcessFactory = epgwProcessFactory;
        this.connectionClient = connectionClient;
        this.eggplantEnvironment = eggplantEnvironment;
        this.fileSystem = fileSystem;
        this.clientOptions = clientOptions;
        this.logger = logger;
    }

    /// <summary>
    /// Normally the executable sits next to this assembly, but for the citrix gateway in a 64-bit
    /// process the x86 build under the Eggplant app folder is used, and a missing x86 folder
    /// throws. For example, gateway "Citrix" with OSDescription "windows" yields
    /// {EggplantAppFolder}/Resources/epgw/x86/bin/epgw.exe; the .exe suffix is added only when
    /// OSDescription equals "Windows" ignoring case.
    /// </summary>
    public virtual string ExecutablePath(string gateway)
    {
        var directoryName = this.fileSystem.Path.GetDirectoryName(typeof(EpgwClient).Assembly.Location)!;

        if (string.Equals(gateway, "citrix", StringComparison.InvariantCultureIgnoreCase) && eggplantEnvironment.Is64BitProcess)
        {
            // Use the x86 version of epgw.exe
            var x86Path = this.fileSystem.Path.Combine(eggplantEnvironment.EggplantAppFolder!, "Resources", "epgw", "x86", "bin");
            if (this.fileSystem.Directory.Exists(x86Path))
            {
                directoryName = x86Path;
            }
            else
            {
                throw new InvalidOperationException($"Could not find a x86 epgw version on {x86Path}.");
            }
        }

        if (string.Equals(eggplantEnvironment.OSDescription, "Windows", StringComparison.InvariantCultureIgnoreCase))
        {
            return this.fileSystem.Path.Combine(directoryName, "epgw.exe");
        }
        else
        {
            return this.fileSystem.Path.Combine(directoryName, "epgw");
        }
    }

    /// <summary>
    /// Connecting and Processing both count as Starting, and any status not listed here falls
    /// through to Stopped.
    /// </summary>
    public ConnectionPhase GetConnectionPhase(EpgwConnectStatus status)
    {
        return status switch
        {
            EpgwConnectStatus.Connecting => ConnectionPhase.Starting,
            EpgwConnectStatus.Disconnecting => ConnectionPhase.Terminating,
            EpgwConnectStatus.Processing => ConnectionPhase.Starting,
            EpgwConnectStatus.Ready => ConnectionPhase.Running,
            EpgwConnectStatus.Error => ConnectionPhase.Failed,
            _ => ConnectionPhase.Stopped,
        };
    }

    /// <inheritdoc/>
    public override Task Start(Connection connection, Dictionary<string, string> variables, LogOptions logOptions)
    {
        ArgumentNullException.ThrowIfNull(variables, nameof(variables));
        ArgumentNullException.ThrowIfNull(logOptions, nameof(logOptions));
        ArgumentNullException.ThrowIfNull(connection, nameof(connection));

        // A second Start on the same instance throws, since process is never cleared once Run has
        // set it.
        if (this.process is not null)
        {
            throw new InvalidOperationException();
        }

        var arguments = new StringBuilder();
        arguments.Append("vnc");
        arguments.Append(" --env"); // Always create a new Eggplant environment for each agent, since eggplant has a lot of global state
        arguments.Append(" --vncPort 0"); // Ask the operating system to pick an unused port for the VNC server
        arguments.Append(" --webDriverPort 0"); // Ask the operating system to pick an unused port for the WebDriver server
        // Machine-readable output is what ReadOutput parses as JSON messages.
        arguments.Append(" --machineReadable --stdIn");
        arguments.Append($" --logLevel {logOptions.LogLevel}");

        if (!string.IsNullOrWhiteSpace(logOptions.LogDirectory))
        {
            // Double quotes are stripped so the value stays a single quoted argument; for example
            // C:\my "logs" becomes --log "C:\my logs".
            arguments.Append($" --log \"{logOptions.LogDirectory.Replace("\"", string.Empty)}\"");
        }

        // Host is read here rather than at construction, so an address set on the options later,
        // as EpgwServiceClientOptions does once the application starts, still applies.
        arguments.Append($" --host {this.clientOptions.Host}");

        var startInfo = new ProcessStartInfo()
        {
            FileName = this.ExecutablePath(connection.Metadata.Gateway!),
            WorkingDirectory = this.eggplantEnvironment.EggplantAssetsFolder!,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            Arguments = arguments.ToString(),
        };

        // Caller variables are added to the environment the process inherits and override
        // inherited entries with the same name.
        foreach (var variable in variables)
        {
            startInfo.EnvironmentVariables[variable.Key] = variable.Value;
        }

        // Passes no cancellation token, so the readers started by Run cannot be cancelled through
        // this path.
        return this.Run(connection, startInfo, default);
    }

    /// <summary>
    /// Does not await CloseProcess itself; it returns once stopping completes, which happens when
    /// epgw reports a disruption or when the standard output reader finishes.
    /// </summary>
    public override async Task Stop(TimeSpan timeout)
    {
        if (this.process is null)
        {
            throw new InvalidOperationException();
        }

        _ = this.CloseProcess(timeout);
        await this.stopping.Task;
    }

    /// <summary>
    /// Runs a process, and blocks until the process has started. The process is long-running, and continues
    /// to run in the background.
    /// </summary>
    /// <param name="startInfo">The <see cref="ProcessStartInfo"/> with which to start the process.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> which will be used to cancel the process.</param>
    /// <returns>
    /// A <see cref="Task"/> which returns after the process has successfully started.
    /// </returns>
    public virtual async Task Run(Connection connection, ProcessStartInfo startInfo, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection, nameof(connection));
        ArgumentNullException.ThrowIfNull(startInfo, nameof(startInfo));

        this.logger.LogInformation("Starting " + startInfo.FileName + " " + startInfo.Arguments);
        this.process = this.epgwProcessFactory.StartProcess(startInfo);

        // The reader tasks are stored but not awaited; they keep running in the background for the
        // life of the process.
        this.readStandardOutputTask = this.ReadOutput(connection, this.process.StandardOutput, STDOUT, cancellationToken);
        this.readStandardErrorTask = this.ReadOutput(connection, this.process.StandardError, STDERR, cancellationToken);

        // If epgw only ever reports Error, the phase stays Failed and this wait lasts until
        // standard output ends.
        await this.running.Task;
    }

    public virtual async Task ReadOutput(Connection connection, StreamReader reader, string streamId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reader, nameof(reader));
        ArgumentNullException.ThrowIfNull(connection, nameof(connection));

#pragma warning disable SA1113 // Comma should be on the same line as previous parameter
        // Lines are concatenated without separators until the buffer ends with a closing brace, so
        // a JSON object spread over several lines is parsed as one message; the buffer is reset
        // after each parse.
        var message = string.Empty;
        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            message += line;
            if (message.EndsWith("}"))
            {
                // Deserialised first only to read MessageType, then again below as the concrete
                // message type.
                var epgwMessage = System.Text.Json.JsonSerializer.Deserialize<EpgwMessage>(message);
                switch (epgwMessage!.MessageType)
                {
                    case EpgwMessageType.Info:
                        // Info messages are parsed but otherwise ignored.
                        System.Text.Json.JsonSerializer.Deserialize<EpgwInfoMessage>(message);
                        break;
                    case EpgwMessageType.ConnectionInformation:
                        var connectionInformation = System.Text.Json.JsonSerializer.Deserialize<EpgwConnectionInformation>(message);
                        this.logger.LogInformation($"Recevied connection information: {connectionInformation!.VncPort} (VNC), {connectionInformation.WebDriverPort} (WebDriver)");

                        // Update the connection with the connection information
                        if (object.Equals(this.clientOptions.Host, IPAddress.Any) || object.Equals(this.clientOptions.Host, IPAddress.IPv6Any))
                        {
                            connection.Status.VncHost = Environment.MachineName;
                        }
                        else if (this.clientOptions.Host is not null)
                        {
                            connection.Status.VncHost = this.clientOptions.Host.ToString();
                        }
                        else
                        {
                            connection.Status.VncHost = "localhost";
                        }

                        if (connectionInformation.WebDriverPort is not null && connectionInformation.WebDriverPort != 0)
                        {
                            connection.Status.WebDriverUrl = $"http://{connection.Status.VncHost}:{connectionInformation.WebDriverPort.Value}";
                        }

                        // Reading Value on a missing VncPort throws InvalidOperationException,
                        // which ends this reader.
                        connection.Status.VncPort = connectionInformation.VncPort!.Value;
                        connection.Status.Phase = this.GetConnectionPhase(connectionInformation.Status);
                        connection.Status.Message = string.Empty;

                        this.logger.LogInformation($"Public endpoints: {connection.Status.VncHost}:{connection.Status.VncPort} (VNC), {connection.Status.WebDriverUrl} (WebDriver)");
                        await this.connectionClient.UpdateConnection(connection, cancellationToken);

                        break;
                    case EpgwMessageType.Progress:
                        var progressMessage = System.Text.Json.JsonSerializer.Deserialize<EpgwProgressMessage>(message);
                        connection.Status.Message = progressMessage!.Message;
                        connection.Status.Phase = this.GetConnectionPhase(progressMessage.Status);

                        // Once running has completed, any status other than Ready or Connecting,
                        // for example Disconnecting or Error, counts as a disruption: endpoints
                        // are cleared, Connected is set false and a pending Stop is released.
                        if (this.WasConnectionDisrupted(connection, progressMessage))
                        {
                            connection.Status.VncPort = 0;
                            connection.Status.WebDriverUrl = null;
                            connection.Spec.Connected = false;

                            if (!this.stopping.Task.IsCompleted)
                            {
                                this.stopping.SetResult();
                            }
                        }

                        this.logger.LogInformation($"Received status update: {progressMessage.Status}");
                        await this.connectionClient.UpdateConnection(connection, cancellationToken);
                        break;
                }

                // Completes running on the first message that leaves the phase outside Stopped and
                // Failed, letting Run and thus Start return; the IsCompleted check in the helper
                // keeps SetResult from being called twice.
                if (this.HasConnectionJustStarted(connection))
                {
                    this.running.SetResult();
                }

                message = string.Empty;
            }
        }

        // If the phase is not Stopped when standard output ends, the connection is marked Failed,
        // keeping any message epgw already sent and otherwise reporting the exit code.
        if (this.HasOutputStreamEndedAbruptly(streamId, connection))
        {
            // The output can end before the process has been reaped, and ExitCode throws until then.
            await this.process!.WaitForExitAsync(cancellationToken);
            this.logger.LogInformation($"The process has exited with exit code {this.process?.ExitCode}");
            connection.Status.Phase = ConnectionPhase.Failed;
            connection.Status.Message = string.IsNullOrEmpty(connection.Status.Message) ? $"The Eggplant Gateway process exited unexpectedly with exit code {this.process?.ExitCode}" : connection.Status.Message;
        }

        // Each reader clears the endpoints and publishes the connection when its own stream ends.
        connection.Status.VncPort = 0;
        connection.Status.WebDriverUrl = null;
        connection.Spec.Connected = false;
        await this.connectionClient.UpdateConnection(connection, cancellationToken);

        if (streamId == STDOUT)
        {
            // The process has ended, so Start and Stop wait no longer for messages that cannot come.
            this.running.TrySetResult();
            this.stopping.TrySetResult();
        }
#pragma warning restore SA1113 // Comma should be on the same line as previous parameter
    }

    private bool HasOutputStreamEndedAbruptly(string streamId, Connection connection)
    {
        return streamId == STDOUT && connection.Status.Phase != ConnectionPhase.Stopped;
    }

    private bool WasConnectionDisrupted(Connection connection, EpgwProgressMessage progressMessage)
    {
        return this.running.Task.IsCompleted &&
            progressMessage.Status != EpgwConnectStatus.Ready &&
            progressMessage.Status != EpgwConnectStatus.Connecting;
    }

    private bool HasConnectionJustStarted(Connection connection)
    {
        return connection.Status.Phase != ConnectionPhase.Stopped &&
            connection.Status.Phase != ConnectionPhase.Failed &&
            !this.running.Task.IsCompleted;
    }

    /// <summary>
    /// Calls Close if the process is still running, then waits for exit or the timeout, whichever
    /// comes first, and kills the process only if it has still not exited.
    /// </summary>
    private async Task CloseProcess(TimeSpan timeout)
    {
        if (!this.process!.HasExited)
        {
            this.process.Close();
        }

        await Task.WhenAny(
            Task.Delay(timeout),
            this.process.WaitForExitAsync());

        if (!this.process.HasExited)
        {
            // Force the process to close by sending SIGKILL or WM_QUIT to it.
            this.process.Kill(true);
        }
    }
}
