/*
 * Handles the program's commands: listing, adding and deleting stored connections, preparing the
 * machine for Citrix, iOS and single-system sessions, and serving a connection over VNC. Serving
 * goes through GetConnection, which turns a connection name into its stored options and the
 * Gateway whose ShortName matches, and then CreateHost, which builds a VncServerFactory host and
 * registers a status reporter. Vnc, Connect, Test and RunScript differ in how they fill
 * GatewayOptions and in how long they keep that host running. Watch runs a child program and, on
 * Linux, kills it once this process's parent has gone.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.Diagnostics;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Keysight.Gateways.Android;
using Keysight.Gateways.Appium;
using Keysight.Gateways.Citrix;
using Keysight.Gateways.CloudSut;
using Keysight.Gateways.Demo;
using Keysight.Gateways.iOS;
using Keysight.Gateways.Licensing;
using Keysight.Gateways.Rdp;
using Keysight.Gateways.Screenshot;
using Keysight.Gateways.Service;
using Keysight.Gateways.SingleSystem;
using Keysight.Gateways.VncSut;
using Keysight.Gateways.WebDriver;
using Keysight.SauceLabs;
using Keysight.SauceLabs.Browsers;
using Keysight.SauceLabs.Devices;
using Kaponata.iOS.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Spectre.Console;

namespace Keysight.Gateways
{
    /// <summary>
    /// The handlers of the commands of the program.
    /// </summary>
    public partial class GatewayOperations
    {
        private readonly GatewayEnvironmentVariables environmentVariables;
        private readonly IFileSystem fileSystem;

        /// <summary>
        /// Initializes a new instance of the <see cref="GatewayOperations"/> class.
        /// </summary>
        public GatewayOperations(IList<Gateway> gateways, GatewayEnvironmentVariables environmentVariables, IFileSystem? fileSystem)
        {
            this.Gateways = gateways ?? throw new ArgumentNullException(nameof(gateways));
            this.environmentVariables = environmentVariables ?? throw new ArgumentNullException(nameof(environmentVariables));
            // A null file system falls back to the real one; here it is used only for the results
            // file that Test writes.
            this.fileSystem = fileSystem ?? new FileSystem();
        }

        /// <summary>
        /// Gets the gateways this program offers.
        /// </summary>
        public IList<Gateway> Gateways { get; }

        /// <summary>
        /// Lists the connections: one line per connection with its name and gateway.
        /// </summary>
        public Task List(IGatewaySettingsStore store, IConsole console, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(store);
            ArgumentNullException.ThrowIfNull(console);

            foreach (var name in store.ListConnections())
            {
                // Each line is the name, a tab, then the gateway's short name; with
                // GatewaySettingsStore the names come ordinally sorted, and only files that carry
                // a GatewayName appear.
                console.WriteLine($"{name}\t{store.GetGatewayName(name)}");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Deletes a connection.
        /// </summary>
        public void Delete(string name, IGatewaySettingsStore store)
        {
            ArgumentNullException.ThrowIfNull(name);
            ArgumentNullException.ThrowIfNull(store);
            // With GatewaySettingsStore an unknown name throws NotFoundException and a malformed
            // one ArgumentException.
            store.DeleteConnection(name);
        }

        /// <summary>
        /// Writes the identifier of this machine.
        /// </summary>
        public Task HostId(ComputerId computerId, ConsoleWriter consoleWriter, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(computerId);
            ArgumentNullException.ThrowIfNull(consoleWriter);

            // The identifier is written as a result message with status Ready, in the same message
            // form the other ConsoleWriter output uses.
            consoleWriter.Write(new EpgwResultMessage<string>() { Status = EpgwConnectStatus.Ready, Value = computerId.CalculateComputerId() });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each Add method hands its gateway-specific options to Add, which fills in a missing
        /// display name and saves the connection as new; with GatewaySettingsStore, an existing
        /// name or an unknown gateway throws instead.
        /// </summary>
        public void AddDemo(DemoOptions options, IGatewaySettingsStore store) => this.Add(options, store);

        public void AddAndroid(AndroidOptions options, IGatewaySettingsStore store) => this.Add(options, store);

        public void AddAppium(AppiumOptions options, IGatewaySettingsStore store) => this.Add(options, store);

        public void AddCitrix(CitrixOptions options, IGatewaySettingsStore store) => this.Add(options, store);

        public void AddCloudSut(CloudSutOptions options, IGatewaySettingsStore store) => this.Add(options, store);

        public void AddiOS(iOSOptions options, IGatewaySettingsStore store) => this.Add(options, store);

        public void AddRdp(RdpOptions options, IGatewaySettingsStore store) => this.Add(options, store);

        public void AddScreenshot(ScreenshotOptions options, IGatewaySettingsStore store) => this.Add(options, store);

        public void AddSingleSystem(SingleSystemOptions options, IGatewaySettingsStore store) => this.Add(options, store);

        public void AddVnc(VncSutOptions options, IGatewaySettingsStore store) => this.Add(options, store);

        public void AddSauceBrowser(SauceBrowserGatewayOptions options, IGatewaySettingsStore store, SauceApiClient client) => this.Add(options, store);

        public void AddSauceDevice(SauceDeviceGatewayOptions<SauceDesiredDeviceCapabilities> options, IGatewaySettingsStore store, SauceApiClient client) => this.Add(options, store);

        public void AddSauceEmulator(SauceDeviceGatewayOptions<SauceDesiredDeviceCapabilities> options, IGatewaySettingsStore store, SauceApiClient client) => this.Add(options, store);

        /// <summary>
        /// Prepares this Windows machine for Citrix connections: allows the ICA Client Object's simulation API (input and
        /// screenshots) and live monitoring of sessions, in the 32- and 64-bit registry views.
        /// </summary>
        public void SetupCitrix()
        {
            // The platform check comes before any registry call, so other systems fail with a
            // clear message.
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("Citrix connections are only supported on Windows.");
            }

            // Both registry views are written, and each pass sets the two DWORD values to 1, four
            // values in all.
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry32, Microsoft.Win32.RegistryView.Registry64 })
            {
                using var machine = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view);
                // CreateSubKey opens the key when it exists and creates it otherwise, so running
                // setup again only rewrites the same values.
                using var key = machine.CreateSubKey(@"SOFTWARE\Citrix\ICA Client\CCM");
                foreach (var name in new[] { "AllowSimulationAPI", "AllowLiveMonitoring" })
                {
                    key.SetValue(name, 1, Microsoft.Win32.RegistryValueKind.DWord);
                    Console.WriteLine($"Set {key.Name}\\{name} = 1 (REG_DWORD, {view}).");
                }
            }
        }

        /// <summary>
        /// Configures an iOS device for H.264 streaming.
        /// </summary>
        public async Task SetupiOS(string udid, DeviceServiceProvider serviceProvider)
        {
            ArgumentNullException.ThrowIfNull(serviceProvider);

            // Both services come from the device container, and no cancellation is offered, so the
            // lookup and the switch run to completion.
            var device = await serviceProvider.GetRequiredService<AppleDevices.DeviceConnector>().FindDeviceAsync(udid, CancellationToken.None).ConfigureAwait(false);
            var enabled = await serviceProvider.GetRequiredService<AppleDevices.ScreenMirrorSwitch>().EnableAsync(device, CancellationToken.None).ConfigureAwait(false);
            // A false result from EnableAsync becomes an exception rather than a silent success
            // message.
            if (!enabled)
            {
                throw new InvalidOperationException($"The device {device.Udid} did not switch to its screen-mirroring configuration.");
            }

            Console.WriteLine($"The device {device.Udid} is in its screen-mirroring configuration.");
        }

        /// <summary>
        /// Enables child sessions on this Windows machine.
        /// </summary>
        public void SetupSingleSystem(IGatewaySettingsStore store, IConsole console)
        {
            ArgumentNullException.ThrowIfNull(console);

            // 6.2 is the version number Windows 8 reports, so earlier systems are refused before
            // the native call.
            if (!OperatingSystem.IsWindowsVersionAtLeast(6, 2))
            {
                throw new PlatformNotSupportedException("Single system connections need Windows 8 or later.");
            }

            // A false return from the native WTSEnableChildSessions call becomes an exception, so
            // success is printed only when the call reports it.
            if (!global::Windows.Win32.PInvoke.WTSEnableChildSessions(true))
            {
                throw new InvalidOperationException("Child sessions could not be enabled.");
            }

            console.WriteLine("Child sessions are enabled.");
        }

        /// <summary>
        /// Lists the smartcard readers.
        /// </summary>
        public Task ListReaders(ConsoleWriter consoleWriter, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(consoleWriter);
            try
            {
                consoleWriter.Write(new EpgwListReaderMessage { Readers = SmartcardReaders.List() });
            }
            catch (InvalidOperationException ex)
            {
                // The message carries PC/SC's reason; the exception gives the non-zero exit code.
                consoleWriter.Write(new EpgwListReaderMessage { Error = ex.Message });
                throw;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Serves a connection over VNC until stopped.
        /// </summary>
        public async Task<int> Vnc(string? name, GatewayOptions options, bool machineReadable, GatewayEnvironmentVariables environmentVariables, IGatewaySettingsStore store, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(options);
            ArgumentNullException.ThrowIfNull(store);

            // A new host is built for each call and disposed after RunAsync returns, which happens
            // when cancellationToken stops it; 0 is returned only after that stop, while start-up
            // errors propagate.
            using var host = this.CreateHost(name, options, machineReadable, store).Build();
            await host.RunAsync(cancellationToken).ConfigureAwait(false);
            return 0;
        }

        /// <summary>
        /// Serves a connection over reverse VNC until stopped.
        /// </summary>
        public Task<int> Connect(string name, int? webDriverPort, bool machineReadable, GatewayEnvironmentVariables environmentVariables, IGatewaySettingsStore store, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(environmentVariables);

            // Reverse VNC takes its port only from EPGW_VNC_PORT; the webDriverPort argument wins
            // over EPGW_WEB_DRIVER_PORT, and either port may stay null.
            var options = new GatewayOptions()
            {
                VncEndpoint = new GatewayEndpoint() { Port = environmentVariables.VncPort, GatewayConnectionType = GatewayConnectionType.ReverseVnc },
                WebDriverEndpoint = new GatewayEndpoint() { Port = webDriverPort ?? environmentVariables.WebDriverPort },
            };

            return this.Vnc(name, options, machineReadable, environmentVariables, store, cancellationToken);
        }

        /// <summary>
        /// Starts a connection, waits until it is connected or fails, stops it and writes the results.
        /// </summary>
        public async Task<int> Test(string? name, int? vncPort, int? webDriverPort, bool machineReadable, string? resultsFile, string? automationId, GatewayEnvironmentVariables environmentVariables, IGatewaySettingsStore store)
        {
            ArgumentNullException.ThrowIfNull(environmentVariables);
            ArgumentNullException.ThrowIfNull(store);

            // Each argument wins over its environment variable, and a port set by neither stays
            // null.
            var options = new GatewayOptions()
            {
                VncEndpoint = new GatewayEndpoint() { Port = vncPort ?? environmentVariables.VncPort, GatewayConnectionType = GatewayConnectionType.Vnc },
                WebDriverEndpoint = new GatewayEndpoint() { Port = webDriverPort ?? environmentVariables.WebDriverPort },
            };

            // The date and the stopwatch are taken before the connection lookup, so the elapsed
            // time also covers building and starting the host.
            var runDate = DateTimeOffset.Now;
            var stopwatch = Stopwatch.StartNew();
            // GetConnection runs outside the try, so a missing or unsupported connection throws at
            // once and no results file is written; its gateway is needed by the results writer.
            var (gateway, _) = this.GetConnection(name, store);
            string? error = null;

            try
            {
                // Any failure while building, starting, awaiting VncContext.Connected or stopping
                // is kept in error; the await on Connected has no timeout of its own, so the test
                // waits as long as that task stays pending.
                using var host = this.CreateHost(name, options, machineReadable, store).Build();
                await host.StartAsync().ConfigureAwait(false);
                await host.Services.GetRequiredService<VncContext>().Connected.Task.ConfigureAwait(false);
                await host.StopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            if (resultsFile is not null)
            {
                // The results file records "passed" or "failed", the error message, the automation
                // id as given, the start time and the elapsed time.
                new TestResultWriter(this.fileSystem, new EggplantEnvironment(this.fileSystem, NullLogger<EggplantEnvironment>.Instance), gateway)
                    .Write(resultsFile, automationId, error is null ? "passed" : "failed", error, runDate, stopwatch.Elapsed);
            }

            if (error is not null)
            {
                // The exception is thrown only after the results file is written, and it carries
                // the message but not the original exception.
                throw new InvalidOperationException(error);
            }

            return 0;
        }

        /// <summary>
        /// Serves a connection on a listening VNC port and runs an Eggplant Functional script against it.
        /// </summary>
        public async Task<int> RunScript(string name, int? vncPort, int? webDriverPort, ScriptRunnerOptions scriptOptions, GatewayEnvironmentVariables environmentVariables, IGatewaySettingsStore store, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(scriptOptions);
            ArgumentNullException.ThrowIfNull(environmentVariables);
            ArgumentNullException.ThrowIfNull(store);

            var options = new GatewayOptions()
            {
                VncEndpoint = new GatewayEndpoint() { Port = vncPort ?? environmentVariables.VncPort ?? 0, GatewayConnectionType = GatewayConnectionType.Vnc },
                WebDriverEndpoint = new GatewayEndpoint() { Port = webDriverPort ?? environmentVariables.WebDriverPort },
            };

            var builder = this.CreateHost(name, options, false, store);
            // These registrations come after CreateHost's StatusReporter, and Microsoft's
            // container resolves the last registration for a type, so RunScriptStatusReporter
            // takes its place.
            builder.ConfigureServices(services => services
                .AddSingleton<StatusReporter, RunScriptStatusReporter>()
                .AddSingleton<ScriptRunner>());

            using var host = builder.Build();
            await host.StartAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                // The script's result becomes the command's result; the finally stops the host
                // with CancellationToken.None so shutdown runs fully even after cancellationToken
                // has fired.
                return await host.Services.GetRequiredService<ScriptRunner>().Run(scriptOptions, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                await host.StopAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs a child program and kills it when the parent of this program ends.
        /// </summary>
        public async Task<int> Watch(IGatewaySettingsStore store, string workingDirectory, string executablePath, string arguments, IConsole console, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(executablePath);
            ArgumentNullException.ThrowIfNull(console);

            // The executable is started directly, not through the shell, and a null arguments or
            // working directory becomes an empty string; a null Process from Process.Start becomes
            // an InvalidOperationException.
            using var child = Process.Start(new ProcessStartInfo(executablePath, arguments ?? string.Empty)
            {
                WorkingDirectory = workingDirectory ?? string.Empty,
                UseShellExecute = false,
            }) ?? throw new InvalidOperationException($"Could not start {executablePath}.");

            console.WriteLine($"Watching process {child.Id}.");
            // The parent id is read once at start; off Linux it is null, so only cancellation or
            // the child's own exit ends the loop.
            var parentId = GetParentProcessId();

            while (!child.HasExited)
            {
                if (cancellationToken.IsCancellationRequested || (parentId is not null && !IsRunning(parentId.Value)))
                {
                    console.WriteLine($"Killing process {child.Id}.");
                    // Kill(true) ends the child's whole process tree, not just the child.
                    child.Kill(true);
                    break;
                }

                // Each round waits until the child exits or 500 ms pass, then checks cancellation
                // and the parent again.
                await Task.WhenAny(child.WaitForExitAsync(CancellationToken.None), Task.Delay(500, CancellationToken.None)).ConfigureAwait(false);
            }

            // This wait lets a killed child finish exiting, because reading ExitCode from a
            // process still running throws.
            await child.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            return child.ExitCode;
        }

        /// <summary>
        /// Finds the connection <paramref name="name"/> and the gateway that serves it.
        /// </summary>
        public (Gateway Gateway, GatewayConnectionOptions Options) GetConnection(string? name, IGatewaySettingsStore store)
        {
            ArgumentNullException.ThrowIfNull(store);

            // Without a name the store must hold exactly one connection: none gives
            // ArgumentException, and two or more make SingleOrDefault throw
            // InvalidOperationException.
            name ??= store.ListConnections().SingleOrDefault()
                ?? throw new ArgumentException("No connection name was given.", nameof(name));

            // NotFoundException is what the service's middleware turns into a 404 response.
            var gatewayName = store.GetGatewayName(name)
                ?? throw new NotFoundException($"The connection '{name}' does not exist.");

            // Gateway names match case-insensitively, so a connection stored with "Demo" finds a
            // gateway named "demo"; a gateway missing from this build's list gives
            // NotSupportedException.
            var gateway = this.Gateways.SingleOrDefault(g => string.Equals(g.ShortName, gatewayName, StringComparison.OrdinalIgnoreCase))
                ?? throw new NotSupportedException($"The connection '{name}' uses the {gatewayName} gateway, which is not available on this platform.");

            // The options are read as the gateway's own OptionsType, with credentials requested; a
            // null result is reported as a missing connection too.
            var options = store.GetConnection(name, gateway.OptionsType, true)
                ?? throw new NotFoundException($"The connection '{name}' does not exist.");

            return (gateway, options);
        }

        /// <summary>
        /// Builds the host that serves connection <paramref name="name"/>.
        /// </summary>
        public IHostBuilder CreateHost(string? name, GatewayOptions options, bool machineReadable, IGatewaySettingsStore store)
        {
            var (gateway, connectionOptions) = this.GetConnection(name, store);
            // The factory receives the resolved gateway and options and no command-line arguments.
            var builder = new VncServerFactory(gateway, connectionOptions, store)
                .CreateHost(Array.Empty<string>(), store.GatewaySettingsStoreOptions, options);

            builder.ConfigureServices(services =>
            {
                // Each branch registers a single StatusReporter, which a caller such as RunScript
                // can still replace by registering its own later.
                if (machineReadable)
                {
                    services.AddSingleton<StatusReporter, MachineReadableStatusReporter>();
                }
                else
                {
                    services.AddSingleton<StatusReporter>();
                }

                if (options.StdIn)
                {
                    services.AddHostedService<StandardInputService>();
                }
            });

            return builder;
        }

        private void Add(GatewayConnectionOptions options, IGatewaySettingsStore store)
        {
            ArgumentNullException.ThrowIfNull(options);
            ArgumentNullException.ThrowIfNull(store);

            // A missing display name defaults to the connection name: a connection "lab1" with no
            // display name is shown as "lab1".
            options.ConnectionDisplayName ??= options.ConnectionName;
            store.SaveConnection(options);
        }

        private static int? GetParentProcessId()
        {
            if (OperatingSystem.IsLinux())
            {
                // The fourth field of /proc/self/stat is the parent process id.
                var stat = System.IO.File.ReadAllText("/proc/self/stat");
                // The line reads "pid (comm) state ppid ...", and comm may itself hold spaces or
                // parentheses, so cutting after the last ')' is needed: "1234 (my app) S 1000 ..."
                // leaves "S 1000 ...", whose second field is 1000.
                return int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1], System.Globalization.CultureInfo.InvariantCulture);
            }

            return null;
        }

        private static bool IsRunning(int processId)
        {
            // The id passed in is the parent read when Watch started, so a fresh read that
            // differs, such as 1000 turning into another id, means that parent has ended.
            if (OperatingSystem.IsLinux())
            {
                // The parent has ended once this process was handed to another parent.
                return GetParentProcessId() == processId;
            }

            try
            {
                return !Process.GetProcessById(processId).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
