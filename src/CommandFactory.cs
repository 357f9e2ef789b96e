/*
 * Builds the System.CommandLine command tree for the gateway tool and connects each command to a
 * handler on GatewayOperations, iOSDeviceCommands, SauceLabsCommands or SauceLabsStorageCommands.
 * CliRootCommand produces the full tree and EnvRootCommand a smaller one with only vnc, test and
 * runscript. Both store a GatewaySettingsStoreBinder in a field before calling the private
 * builders, which read that field when they call SetHandler, so the binder must exist before any
 * builder runs. Each builder creates its options, registers them on a Command and hands the same
 * Option objects to a binder, which reads their parsed values back from the parse result. Some
 * Option instances live in fields and are shared by sibling commands, while the Sauce credential
 * options are rebuilt on every property read.
 */
namespace Keysight.Gateways;

using Android;
using global::System.IO.Abstractions;
using iOS;
using Kaponata.iOS;
using Kaponata.iOS.DependencyInjection;
using Kaponata.iOS.InstallationProxy;
using Kaponata.TurboJpeg;
using Licensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using global::System.CommandLine;
using global::System.CommandLine.Binding;
using global::System.CommandLine.Parsing;
using global::System.Runtime.Versioning;
using global::System.Text.RegularExpressions;
using SauceLabs;
using SauceLabs.Browsers;
using SauceLabs.Devices;

/// <summary>
/// Holds the injected services and the option instances shared between commands. The command trees
/// it returns keep references to these objects and to the binder captured at build time, so the
/// factory's state must stay in place while those trees are used.
/// </summary>
public class CommandFactory
{
    /// <summary>
    /// Two options share the alias "--subsampling" and differ only in their default: Chrominance420
    /// here, Chrominance444 in the next one. Each add command attaches one of them, so a connection
    /// type's default subsampling depends on which field it uses. One instance is added to several
    /// sibling commands; this works because only one of those commands is parsed per invocation.
    /// </summary>
    private readonly Option<TJSubsamplingOption> subsampling420Option = new("--subsampling", () => TJSubsamplingOption.Chrominance420, "Set the Jpeg parameter chrominance subsampling.")
    {
        IsRequired = false,
        Arity = ArgumentArity.ZeroOrOne,
    };

    private readonly Option<TJSubsamplingOption> subsampling444Option = new("--subsampling", () => TJSubsamplingOption.Chrominance444, "Set the Jpeg parameter chrominance subsampling.")
    {
        IsRequired = false,
        Arity = ArgumentArity.ZeroOrOne,
    };

    /// <summary>
    /// Read only by ServiceCommand, which hands it to the service options binder; the vnc command
    /// builds its own GatewayEnvironmentVariables instead.
    /// </summary>
    private readonly GatewayEnvironmentVariables gatewayEnvironmentVariables;
    /// <summary>
    /// Passed to every GatewaySettingsStoreBinder created here; HostIdCommand constructs a separate
    /// FileSystem for its computer ID binder instead of using this one.
    /// </summary>
    private readonly IFileSystem fileSystem;
    private readonly iOSDeviceCommands iOSDeviceCommands;
    private readonly SauceLabsStorageCommands sauceLabsStorageCommands;
    private readonly SauceLabsCommands sauceLabsCommands;
    private readonly EggplantEnvironment eggplantEnvironment;
    /// <summary>
    /// Null until CliRootCommand or EnvRootCommand runs, and replaced by each later call to either.
    /// Commands built earlier keep the binder they captured. Builders that pass this field to
    /// SetHandler must therefore run after one of those roots has assigned it, or they capture
    /// null.
    /// </summary>
    private GatewaySettingsStoreBinder settingsStoreBinder;
    /// <summary>
    /// Supplies most command handlers, and its Gateways collection is given to every settings store
    /// binder created in this class.
    /// </summary>
    private GatewayOperations gatewayOperations;
    /// <summary>
    /// The --style option defaults to Json. One instance is attached as a global option to the ios,
    /// sauce and sauce-storage groups, and locally to hostId and list-readers. Every
    /// ConsoleWriterBinder is handed this same instance, so it must stay a single shared field.
    /// </summary>
    private readonly Option<ConsoleWriteStyle> consoleWriteStyleOption = new("--style", () => ConsoleWriteStyle.Json, "The console formatting") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
    /// <summary>
    /// Group 1 is one or more leading digits and group 2 is one or more trailing digits, anchored
    /// at both ends with a literal x between them.
    /// </summary>
    private const string ResolutionPattern = @"(^[0-9]+)x([0-9]+$)";

    /// <summary>
    /// Convenience constructor: it creates an EggplantEnvironment over the same file system, with a
    /// logger that discards everything written to it, and then delegates to the full constructor
    /// below.
    /// </summary>
    public CommandFactory(GatewayOperations gatewayOperations, GatewayEnvironmentVariables gatewayEnvironmentVariables, iOSDeviceCommands deviceCommands, SauceLabsStorageCommands sauceLabsStorageCommands, IFileSystem fileSystem, SauceLabsCommands sauceLabsCommands)
        : this(gatewayOperations, gatewayEnvironmentVariables, deviceCommands, sauceLabsStorageCommands, new EggplantEnvironment(fileSystem, NullLogger<EggplantEnvironment>.Instance), fileSystem, sauceLabsCommands)
    {
    }

    /// <summary>
    /// Requires all seven dependencies and throws ArgumentNullException for the first null one, in
    /// assignment order. If several are null, fileSystem is reported first. The settings store
    /// binder is not created here; a root builder creates it.
    /// </summary>
    public CommandFactory(GatewayOperations gatewayOperations, GatewayEnvironmentVariables gatewayEnvironmentVariables, iOSDeviceCommands deviceCommands, SauceLabsStorageCommands sauceLabsStorageCommands, EggplantEnvironment eggplantEnvironment, IFileSystem fileSystem, SauceLabsCommands sauceLabsCommands)
    {
        this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        this.gatewayOperations = gatewayOperations ?? throw new ArgumentNullException(nameof(gatewayOperations));
        this.gatewayEnvironmentVariables = gatewayEnvironmentVariables ?? throw new ArgumentNullException(nameof(gatewayEnvironmentVariables));
        this.iOSDeviceCommands = deviceCommands ?? throw new ArgumentNullException(nameof(deviceCommands));
        this.sauceLabsStorageCommands = sauceLabsStorageCommands ?? throw new ArgumentNullException(nameof(sauceLabsStorageCommands));
        this.sauceLabsCommands = sauceLabsCommands ?? throw new ArgumentNullException(nameof(sauceLabsCommands));
        this.eggplantEnvironment = eggplantEnvironment ?? throw new ArgumentNullException(nameof(eggplantEnvironment));
    }

    /// <summary>
    /// A single required --name instance shared by the android, appium, cloud-sut, ios,
    /// sauce-browser, sauce-device, sauce-emulator, screenshot and vnc add commands. The demo,
    /// citrix, rdp and single-system builders create their own --name option instead.
    /// </summary>
    public Option<string> NameOption { get; } = new("--name", "The connection name")
    {
        IsRequired = true,
        Arity = ArgumentArity.ExactlyOne,
    };

    /// <summary>
    /// Registered as a global option only on the environment root. Every GatewaySettingsStoreBinder
    /// in this class still receives it, including the binders used by commands under the CLI root,
    /// where --env is not registered.
    /// </summary>
    public Option<bool> UseEnvironmentVariables { get; } = new("--env", "Use environment variables to retrieve the gateway settings.");

    public Option<string> LogOption { get; } = new("--log", "The path to log directory.");

    public Option<string> SettingsOption { get; } = new("--settings", "The path to the directory which contains the Gateway settings.");

    /// <summary>
    /// Defaults to Json. It is registered globally only on the CLI root and hidden from help
    /// output, but it is still accepted and parsed when given.
    /// </summary>
    public Option<SettingsStoreType> SettingsStoreTypeOption { get; } = new("--settingStore", () => SettingsStoreType.Json, "The settings store type to use.")
    {
        IsHidden = true,
        Arity = ArgumentArity.ZeroOrOne,
        IsRequired = false,
    };

    /// <summary>
    /// Shared by the vnc and service commands. It is hidden from help and defaults to false when
    /// the flag is absent.
    /// </summary>
    public Option<bool> StdInOption { get; } = new("--stdIn", () => false, "Reads standard input when redirected, the gateway closes when the input stream ends.")
    {
        IsRequired = false,
        IsHidden = true,
    };

    /// <summary>
    /// Defaults to Information. It is global on both roots and is handed to every settings store,
    /// device service provider and Sauce client binder built here.
    /// </summary>
    public Option<LogLevel> LogLevelOption { get; } = new("--logLevel", () => LogLevel.Information, "Defines the minimum level to log.")
    {
        IsRequired = false,
    };

    /// <summary>
    /// Typed as the non-generic Option although the instance is an Option&lt;bool&gt;. It is global
    /// only on the CLI root, and each ConsoleWriterBinder receives it together with --style.
    /// </summary>
    public Option VerboseOption { get; } = new Option<bool>("--verbose", "Enable verbose logging");

    /// <summary>
    /// Builds the full tree. Global options are registered first, and the settings store binder is
    /// created before the first AddCommand call. Each sub-builder passes this.settingsStoreBinder
    /// to SetHandler as it builds, so swapping these steps would give those handlers a null binder.
    /// </summary>
    public Command CliRootCommand()
    {
        // The empty description passed to the constructor is replaced straight away by the
        // assembly title set in the object initializer.
        var root = new RootCommand("")
        {
            Description = ThisAssembly.AssemblyTitle,
        };

        // Global options are inherited by every descendant command, so any subcommand of this root
        // accepts --settings, --settingStore, --log, --verbose and --logLevel, at any depth.
        root.AddGlobalOption(this.SettingsOption);
        root.AddGlobalOption(this.SettingsStoreTypeOption);
        root.AddGlobalOption(this.LogOption);
        root.AddGlobalOption(this.VerboseOption);
        root.AddGlobalOption(this.LogLevelOption);

        // Replaces any binder left by an earlier root build. It is given the --env,
        // --settingStore, --settings, --logLevel and --log options, the file system abstraction
        // and the collection of known gateways.
        this.settingsStoreBinder = new GatewaySettingsStoreBinder(
            this.UseEnvironmentVariables,
            this.SettingsStoreTypeOption,
            this.SettingsOption,
            this.LogLevelOption,
            this.LogOption,
            this.fileSystem,
            this.gatewayOperations.Gateways);

        // These calls set the order in which subcommands are listed in help; parsing selects a
        // subcommand by its name, whatever its position.
        root.AddCommand(this.AddCommand());
        root.AddCommand(this.ListCommand());
        root.AddCommand(this.ConnectCommand());
        root.AddCommand(this.VncCommand());
        root.AddCommand(this.TestCommand());
        root.AddCommand(this.RunScriptCommand());
        root.AddCommand(this.DeleteCommand());
        root.AddCommand(this.SetupCommand());
        root.AddCommand(this.RdpLibraryCommand());
        root.AddCommand(this.iOSLibraryCommand());
        root.AddCommand(this.ServiceCommand());
        root.AddCommand(this.HostIdCommand());
        root.AddCommand(this.SauceLabsStorageCommand());
        root.AddCommand(this.SauceLabsCommand());
        root.AddCommand(this.WatchCommand());

        return root;
    }

    /// <summary>
    /// Builds the reduced tree with only vnc, test and runscript, and with --env, --log and
    /// --logLevel as its globals. The binder still receives SettingsStoreTypeOption and
    /// SettingsOption, although neither is registered under this root.
    /// </summary>
    public Command EnvRootCommand()
    {
        var root = new RootCommand("")
        {
            Description = ThisAssembly.AssemblyTitle,
        };

        root.AddGlobalOption(this.UseEnvironmentVariables);
        root.AddGlobalOption(this.LogOption);
        root.AddGlobalOption(this.LogLevelOption);

        // Created before the three subcommands for the same reason as in CliRootCommand. If both
        // roots are built, this call overwrites the field, while commands from the first tree
        // still hold the first binder.
        this.settingsStoreBinder = new GatewaySettingsStoreBinder(
            this.UseEnvironmentVariables,
            this.SettingsStoreTypeOption,
            this.SettingsOption,
            this.LogLevelOption,
            this.LogOption,
            this.fileSystem,
            this.gatewayOperations.Gateways);

        root.AddCommand(this.VncCommand());
        root.AddCommand(this.TestCommand());
        root.AddCommand(this.RunScriptCommand());

        return root;
    }

    /// <summary>
    /// Groups every connection type under "add"; AddGatewayCommands attaches the thirteen
    /// connection subcommands.
    /// </summary>
    private Command AddCommand()
    {
        var add = new Command("add", "Add a new Eggplant Gateway connection");
        this.AddGatewayCommands(add);

        return add;
    }

    /// <summary>
    /// List receives the settings store plus the console and cancellation token that the invocation
    /// resolves from its service provider.
    /// </summary>
    private Command ListCommand()
    {
        var list = new Command("list", "List all Eggplant Gateway connnections");
        list.SetHandler(this.gatewayOperations.List, this.settingsStoreBinder, Bind.FromServiceProvider<IConsole>(), Bind.FromServiceProvider<CancellationToken>());

        return list;
    }

    /// <summary>
    /// A string argument with default arity requires exactly one value, so the connection name is
    /// mandatory here. --webDriverPort is a nullable int, so Connect receives null when no port is
    /// given.
    /// </summary>
    private Command ConnectCommand()
    {
        var command = new Command("connect", "Establish an Eggplant Gateway connection and connect to Eggplant Functional");
        var name = new Argument<string>("name", "The name of the Eggplant Gateway connection to launch.");
        var webDriverPort = new Option<int?>("--webDriverPort", "The preferred WebDriver port") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var machineReadable = new Option<bool>("--machineReadable", "Use machine readable output.") { IsRequired = false };

        command.AddArgument(name);
        command.AddOption(webDriverPort);
        command.AddOption(machineReadable);

        // Creates a new GatewayEnvironmentVariablesBinder for this command; TestCommand uses the
        // shared Instance instead.
        command.SetHandler(this.gatewayOperations.Connect, name, webDriverPort, machineReadable, new GatewayEnvironmentVariablesBinder(), this.settingsStoreBinder, Bind.FromServiceProvider<CancellationToken>());

        return command;
    }

    /// <summary>
    /// Unlike connect, the connection name is optional here (zero or one value). The network,
    /// lifetime and security options are bundled into one GatewayOptionsBinder, so Vnc receives
    /// them as a single object instead of separate parameters.
    /// </summary>
    private Command VncCommand()
    {
        var command = new Command("vnc", "Establish an Eggplant Gateway connection and launch a VNC server");
        var name = new Argument<string>("name", "The name of the Eggplant Gateway connection to launch.") { Arity = ArgumentArity.ZeroOrOne };
        var host = new Option<string>("--host", "The host to which to bind.  The default is 127.0.0.1.") { Arity = ArgumentArity.ZeroOrOne };
        var vncPort = new Option<int?>("--vncPort", "The preferred VNC port") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var webDriverPort = new Option<int?>("--webDriverPort", "The preferred WebDriver port") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var machineReadable = new Option<bool>("--machineReadable", "Use machine readable output.") { IsRequired = false };
        var singleConnection = new Option<bool>("--singleConnection", "Only allow one connection, the gateway closes when the connections drops.") { IsRequired = false };
        var bonjour = new Option<bool>("--bonjour", "Register the gateway instance with Bonjour") { IsRequired = false };
        var password = new Option<string>("--password", "The password a user must provide to connect to the VNC endpoint") { IsRequired = false };
        var certificate = new Option<string>("--certificate", "The certificate used for transport-level security") { IsRequired = false };

        command.AddArgument(name);
        command.AddOption(vncPort);
        command.AddOption(webDriverPort);
        command.AddOption(machineReadable);
        command.AddOption(singleConnection);
        command.AddOption(this.StdInOption);
        command.AddOption(host);
        command.AddOption(bonjour);
        command.AddOption(password);
        command.AddOption(certificate);

        // GatewayOptionsBinder gets a freshly constructed GatewayEnvironmentVariables, not the
        // instance passed to this factory's constructor. The StdInOption handed to it is the
        // shared field that service also uses.
        command.SetHandler(
            this.gatewayOperations.Vnc,
            name,
            new GatewayOptionsBinder(host, vncPort, webDriverPort, singleConnection, this.StdInOption, bonjour, password, certificate, new GatewayEnvironmentVariables()),
            machineReadable,
            new GatewayEnvironmentVariablesBinder(),
            this.settingsStoreBinder,
            Bind.FromServiceProvider<CancellationToken>());

        return command;
    }

    /// <summary>
    /// Takes the same name and port inputs as vnc, plus a JUnit results file and an automation ID.
    /// No cancellation token is bound for this handler, unlike most other commands here.
    /// </summary>
    private Command TestCommand()
    {
        var command = new Command("test", "Tests an Eggplant Gateway connection.");
        var name = new Argument<string>("name", "The name of the Eggplant Gateway connection to launch.") { Arity = ArgumentArity.ZeroOrOne };
        var vncPort = new Option<int?>("--vncPort", "The preferred VNC port") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var webDriverPort = new Option<int?>("--webDriverPort", "The preferred WebDriver port") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var machineReadable = new Option<bool>("--machineReadable", "Use machine readable output.") { IsRequired = false };
        // --results-file also answers to -r. Because it is not required, it may be left out, but
        // when it is given, exactly one path must follow.
        var resultsFile = new Option<string>(["--results-file", "-r"], "The path to the JUnit results file. This file will be overwritten if it already exists.") { Arity = ArgumentArity.ExactlyOne, IsRequired = false };
        var automationId = new Option<string>("--automationId", "An automation ID which will be stored in the JUnit results file.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };

        command.AddArgument(name);
        command.AddOption(vncPort);
        command.AddOption(webDriverPort);
        command.AddOption(machineReadable);
        command.AddOption(resultsFile);
        command.AddOption(automationId);

        command.SetHandler(
            this.gatewayOperations.Test,
            name,
            vncPort,
            webDriverPort,
            machineReadable,
            resultsFile,
            automationId,
            GatewayEnvironmentVariablesBinder.Instance,
            this.settingsStoreBinder);

        return command;
    }

    /// <summary>
    /// Takes two positional arguments, the connection name and then the script.
    /// ScriptRunnerOptionsBinder bundles the script, results file and automation ID, while the two
    /// ports reach RunScript as separate parameters.
    /// </summary>
    private Command RunScriptCommand()
    {
        var command = new Command("runscript", "Runs an Eggplant Functional script.");
        var name = new Argument<string>("name", "The name of the Eggplant Gateway connection to provide to the script.");
        var vncPort = new Option<int?>("--vncPort", "The preferred VNC port") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var webDriverPort = new Option<int?>("--webDriverPort", "The preferred WebDriver port") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var automationId = new Option<string>("--automationId", "An automation ID which will be stored in the JUnit results file.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var script = new Argument<string>("script", "The Eggplant Functional script to run.");
        var resultsFile = new Option<string>(["--results-file", "-r"], "The path to the JUnit results file. This file will be overwritten if it already exists.") { Arity = ArgumentArity.ExactlyOne, IsRequired = false };

        // Positional order matters: the first bare token binds to name and the second to script,
        // so swapping these two calls swaps their meaning.
        command.AddArgument(name);
        command.AddArgument(script);
        command.AddOption(resultsFile);
        command.AddOption(automationId);
        command.AddOption(vncPort);
        command.AddOption(webDriverPort);

        command.SetHandler(
            this.gatewayOperations.RunScript,
            name,
            vncPort,
            webDriverPort,
            new ScriptRunnerOptionsBinder(script, resultsFile, automationId),
            new GatewayEnvironmentVariablesBinder(),
            this.settingsStoreBinder,
            Bind.FromServiceProvider<CancellationToken>());

        return command;
    }

    /// <summary>
    /// Delete receives only the required name argument and the settings store.
    /// </summary>
    private Command DeleteCommand()
    {
        var delete = new Command("delete", "Delete an Eggplant Gateway connection.");
        var name = new Argument<string>("name", "The name of the Eggplant Gateway connection to delete.");

        delete.AddArgument(name);

        delete.SetHandler(this.gatewayOperations.Delete, name, this.settingsStoreBinder);

        return delete;
    }

    /// <summary>
    /// SetupGatewayCommands fills this command, and the set of subcommands it adds depends on the
    /// operating system.
    /// </summary>
    private Command SetupCommand()
    {
        var setup = new Command("setup", "Setup Eggplant Gateway environment.");
        this.SetupGatewayCommands(setup);

        return setup;
    }

    /// <summary>
    /// ComputerIdBinder is given a new FileSystem, not the abstraction injected into the
    /// constructor, so this command does not use the file system passed to the factory.
    /// </summary>
    public Command HostIdCommand()
    {
        var hostId = new Command("hostId", "Display the host identifier.");
        // Added locally because hostId sits directly under the root, which does not register
        // --style as a global option.
        hostId.AddOption(this.consoleWriteStyleOption);
        hostId.SetHandler(this.gatewayOperations.HostId, new ComputerIdBinder(new FileSystem()), new ConsoleWriterBinder(this.consoleWriteStyleOption, this.VerboseOption), Bind.FromServiceProvider<CancellationToken>());
        return hostId;
    }

    /// <summary>
    /// Builds "add demo" with its own required --name. The defaults are trace file "test.trace",
    /// connect and disconnect delays of 5, and launch and kill delays of 0. DemoOptionsBinder
    /// gathers these together with the 4:2:0 subsampling option.
    /// </summary>
    private Command AddDemoCommand()
    {
        var command = new Command("demo", "Add a new demo connection");

        var name = new Option<string>("--name", "The connection name")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };

        var traceFileName = new Option<string>("--traceFileName", () => "test.trace", "The trace file name") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var connectDelay = new Option<int>("--connectDelay", () => 5, "The time to connect.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var disconnectDelay = new Option<int>("--disconnectDelay", () => 5, "The time to disconnect.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var launchAppDelay = new Option<int>("--launchAppDelay", () => 0, "The time to launch an application.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var killAppDelay = new Option<int>("--killAppDelay", () => 0, "The time to kill an application.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };

        command.AddOption(name);
        command.AddOption(this.subsampling420Option);
        command.AddOption(connectDelay);
        command.AddOption(traceFileName);
        command.AddOption(disconnectDelay);
        command.AddOption(launchAppDelay);
        command.AddOption(killAppDelay);

        var binder = new DemoOptionsBinder(name, this.subsampling420Option, traceFileName, connectDelay, disconnectDelay, launchAppDelay, killAppDelay);

        command.SetHandler(this.gatewayOperations.AddDemo, binder, this.settingsStoreBinder);

        return command;
    }

    /// <summary>
    /// Attaches the thirteen connection-type subcommands to "add". Subsampling defaults split as
    /// follows: cloud-sut, rdp, screenshot, single-system and vnc use the Chrominance444 option,
    /// while demo, sauce-browser, citrix, sauce-device, android, appium, ios and sauce-emulator use
    /// Chrominance420.
    /// </summary>
    private void AddGatewayCommands(Command addRootCommand)
    {
        // A null parent is rejected before any builder runs, so no partly filled command is left
        // behind.
        if (addRootCommand is null)
        {
            throw new ArgumentNullException(nameof(addRootCommand));
        }

        // Each builder here passes settingsStoreBinder to its handler, so this method depends on
        // the calling root having assigned the field first.
        addRootCommand.AddCommand(this.AddDemoCommand());
        addRootCommand.AddCommand(this.AddSauceBrowserCommand());
        addRootCommand.AddCommand(this.AddCitrixCommand());
        addRootCommand.AddCommand(this.AddSauceDeviceCommand());
        addRootCommand.AddCommand(this.AddAndroidCommand());
        addRootCommand.AddCommand(this.AddVncCommand());
        addRootCommand.AddCommand(this.AddCloudSutCommand());
        addRootCommand.AddCommand(this.AddiOSCommand());
        addRootCommand.AddCommand(this.AddSauceEmulatorCommand());
        addRootCommand.AddCommand(this.AddRdpCommand());
        addRootCommand.AddCommand(this.AddAppiumCommand());
        addRootCommand.AddCommand(this.AddScreenshotCommand());
        addRootCommand.AddCommand(this.AddSingleSystemCommand());
    }

    /// <summary>
    /// citrix and ios are always added; single-system is added only on Windows 8 or later. A null
    /// parent throws ArgumentNullException first.
    /// </summary>
    private void SetupGatewayCommands(Command setupRootCommand)
    {
        ArgumentNullException.ThrowIfNull(setupRootCommand);

        setupRootCommand.AddCommand(this.SetupCitrixCommand());
        setupRootCommand.AddCommand(this.SetupiOSCommand());

        // This runtime check matches the SupportedOSPlatform attribute on
        // SetupSingleSystemCommand, which lets the platform analyzer accept the call. On other
        // systems "setup single-system" is simply not registered.
        if (OperatingSystem.IsWindows() && OperatingSystem.IsWindowsVersionAtLeast(8))
        {
            setupRootCommand.AddCommand(this.SetupSingleSystemCommand());
        }
    }

    /// <summary>
    /// Builds "add android". Defaults: empty serial, extensions v2, 60 frames per second, bit rate
    /// 8000000, max size 0, with stay-awake and color-space detection off. --displayId is a
    /// nullable int, so it stays null when omitted. --videoTraceFile is hidden from help.
    /// </summary>
    public Command AddAndroidCommand()
    {
        var command = new Command("android", "Add a new Android connection");

        var name = this.NameOption;

        var serial = new Option<string>("--serial", () => string.Empty, "The Android device serial.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var adbPath = new Option<string>("--adbPath", "The ADB executable path.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var videoTraceFile = new Option<string>("--videoTraceFile", "The path to the file in which to store the H.264 video feed received from the device.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne, IsHidden = true };
        var extensionsVersion = new Option<AndroidExtensionsVersion>("--extensionsVersion", () => AndroidExtensionsVersion.v2, "The version of the Android protocol extensions to use.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var maxFps = new Option<int>("--maxFps", () => 60, "The max fps set for scrcpy.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var encoderName = new Option<string>("--encoderName", "The ScrCpy encoder name.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var videoCodecOptions = new Option<string>("--videoCodecOptions", "The ScrCpy video codec options.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var displayId = new Option<int?>("--displayId", "The ScrCpy display id.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var bitRate = new Option<int>("--bitRate", () => 8000000, "The bit rate set for scrcpy.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var maxSize = new Option<int>("--maxSize", () => 0, "The max size set for scrcpy.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var stayAwake = new Option<bool>("--stayAwake", () => false, "The stay awake option set for scrcpy.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var detectColorSpace = new Option<bool>("--detectColorSpace", () => false, "Indicates whether the color space should be autodetected.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };

        // The order in which options are added only affects help output. AndroidOptionsBinder
        // takes them in its own constructor order, so the two lists do not need to match.
        command.AddOption(name);
        command.AddOption(detectColorSpace);
        command.AddOption(serial);
        command.AddOption(adbPath);
        command.AddOption(extensionsVersion);
        command.AddOption(videoTraceFile);
        command.AddOption(maxFps);
        command.AddOption(encoderName);
        command.AddOption(displayId);
        command.AddOption(bitRate);
        command.AddOption(videoCodecOptions);
        command.AddOption(maxSize);
        command.AddOption(stayAwake);
        command.AddOption(this.subsampling420Option);

        // The binder must receive the very Option objects registered above, because parsed values
        // are looked up by option instance, not by alias.
        var binder = new AndroidOptionsBinder(
            name,
            detectColorSpace,
            this.subsampling420Option,
            adbPath,
            serial,
            videoTraceFile,
            extensionsVersion,
            displayId,
            encoderName,
            videoCodecOptions,
            maxFps,
            bitRate,
            maxSize,
            stayAwake);

        command.SetHandler(this.gatewayOperations.AddAndroid, binder, this.settingsStoreBinder);

        return command;
    }

    /// <summary>
    /// Builds "add appium". The server port defaults to 4723 and the prefix to an empty string.
    /// MJPEG quality and scaling default to 100 and frame rate to 60. Device ID and both Xcode IDs
    /// default to null, Xcode logs default to shown, and --platformName is required.
    /// </summary>
    private Command AddAppiumCommand()
    {
        var command = new Command("appium", "Add a new Appium connection");

        var name = this.NameOption;

        var appiumServerPort = new Option<int?>("--appiumServerPort", () => 4723, "The port of the Appium server.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var appiumServerPrefix = new Option<string>("--appiumServerPrefix", () => string.Empty, "The port of the Appium server.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var deviceId = new Option<string>("--deviceId", () => null, "The device identifier, for iOS the udid, for android the serial id.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var mjpegServerScreenShotQuality = new Option<int?>("--mjpegServerScreenshotQuality", () => 100, "The Mjpeg server screenshot quality.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var mjpegScalingFactor = new Option<int?>("--mjpegScalingFactor", () => 100, "The Mjpeg scaling factor.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var mjpegServerFramerate = new Option<int?>("--mjpegServerFramerate", () => 60, "The Mjpeg server framerate.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var xcodeSigningId = new Option<string>("--xcodeSigningId", () => null, "The XCode signing id.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var xcodeOrgId = new Option<string>("--xcodeOrgId", () => null, "The XCode organization id.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var showXcodeLog = new Option<bool?>("--showXcodeLog", () => true, "A value indicating whether to show the Xcode logs.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };
        var platformName = new Option<string>("--platformName", "The platorm name ('iOS' or 'Android')") { IsRequired = true, Arity = ArgumentArity.ZeroOrOne };

        // Command.Add registers an option the same way AddOption does; this builder uses Add for
        // its own options and AddOption for the shared subsampling option.
        command.Add(name);
        command.Add(appiumServerPort);
        command.Add(appiumServerPrefix);
        command.Add(deviceId);
        command.Add(mjpegServerScreenShotQuality);
        command.Add(mjpegScalingFactor);
        command.Add(mjpegServerFramerate);
        command.Add(xcodeSigningId);
        command.Add(xcodeOrgId);
        command.Add(showXcodeLog);
        command.Add(platformName);
        command.AddOption(this.subsampling420Option);

        var binder = new AppiumOptionsBinder(
            name,
            this.subsampling420Option,
            appiumServerPort,
            appiumServerPrefix,
            deviceId,
            mjpegServerScreenShotQuality,
            mjpegScalingFactor,
            mjpegServerFramerate,
            xcodeSigningId,
            xcodeOrgId,
            showXcodeLog,
            platformName);

        command.SetHandler(this.gatewayOperations.AddAppium, binder, this.settingsStoreBinder);

        return command;
    }

    /// <summary>
    /// Builds "add citrix" with its own --name. Name, storefront, username, password and
    /// application are all required, and each takes exactly one value.
    /// </summary>
    private Command AddCitrixCommand()
    {
        var command = new Command("citrix", "Add a new Citrix connection");

        var name = new Option<string>(["--name"], "The connection name")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };
        command.AddOption(name);

        var storefront = new Option<string>(["--storefront"], "The URL to the Citrix storefront")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };
        command.AddOption(storefront);

        var username = new Option<string>(["--username"], "The Citrix username")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };
        command.AddOption(username);

        var password = new Option<string>(["--password"], "The Citrix password")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };
        command.AddOption(password);

        var application = new Option<string>(["--application"], "The Citrix application to launch")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };
        command.AddOption(application);

        var screenshotInterval = new Option<int>(["--screenshotInterval"], "The amount of time, in milliseconds, to wait between two subsequent captures of the Citrix framebuffer.")
        {
            IsRequired = false,
            Arity = ArgumentArity.ExactlyOne,
        };
        // Not required, so when --screenshotInterval is omitted the default of 400 milliseconds
        // applies. When the option is given, exactly one value must follow it.
        screenshotInterval.SetDefaultValue(400);
        command.AddOption(screenshotInterval);

        var screenResolution = new Option<string>(["--screenResolution"], "The Windows resolution for the Citrix connection.")
        {
            IsRequired = false,
            Arity = ArgumentArity.ExactlyOne,
        };
        // Used when --screenResolution is omitted; any string given is passed on as typed.
        screenResolution.SetDefaultValue("1600x900");
        command.AddOption(screenResolution);

        command.AddOption(this.subsampling420Option);

        var binder = new CitrixOptionsBinder(name, this.subsampling420Option, storefront, username, password, application, screenshotInterval, screenResolution);
        command.SetHandler(this.gatewayOperations.AddCitrix, binder, this.settingsStoreBinder);

        return command;
    }

    /// <summary>
    /// SetupCitrix takes no bound parameters, so this command registers no options of its own.
    /// </summary>
    private Command SetupCitrixCommand()
    {
        var setup = new Command("citrix", "setup Citrix connection");
        setup.SetHandler(this.gatewayOperations.SetupCitrix);

        return setup;
    }

    /// <summary>
    /// Builds "add cloud-sut". Authority, client ID, client secret and server URL are each required
    /// with exactly one value; the server URL is given through --dai.
    /// </summary>
    public Command AddCloudSutCommand()
    {
        var command = new Command("cloud-sut", "Add a new Cloud SUT connection");
        var name = this.NameOption;

        var authority = new Option<string>(["--authority"], "The authority issuing access tokens (usually Keycloak).")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };

        var clientId = new Option<string>(["--clientId"], "The Client ID used to authenticate with DAI.")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };

        var clientSecret = new Option<string>(["--clientSecret"], "The client secret used to authenticate with DAI.")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };

        var daiServer = new Option<string>(["--dai"], "The URL of the DAI server.")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };

        command.AddOption(name);
        command.AddOption(authority);
        command.AddOption(clientId);
        command.AddOption(clientSecret);
        command.AddOption(daiServer);
        command.AddOption(this.subsampling444Option);

        // The binder takes client ID, secret, authority and server in that order, which differs
        // from the registration order. Only the option instances have to match.
        var binder = new CloudSutOptionsBinder(name, this.subsampling444Option, clientId, clientSecret, authority, daiServer);
        command.SetHandler(this.gatewayOperations.AddCloudSut, binder, this.settingsStoreBinder);

        return command;
    }

    /// <summary>
    /// Builds "add ios". The path options show a placeholder in help through ArgumentHelpName. The
    /// driver version option is hidden and nullable, so it yields null when not given.
    /// </summary>
    public Command AddiOSCommand()
    {
        var command = new Command("ios", "Add a new iOS connection");

        var name = this.NameOption;
        // CreateUdidOption returns a new instance on each call, so this command and "setup ios"
        // each get their own --udid option with its validator attached.
        var udid = this.CreateUdidOption();

        var provisioningProfile = new Option<string>("--provisioningProfile", "The path to the provisioning profile to use when installing WebDriverAgent.")
        {
            IsRequired = false,
            ArgumentHelpName = "path",
            Arity = ArgumentArity.ZeroOrOne,
        };

        var developerCertificate = new Option<string>("--developerCertificate", "The path to the developer certificate to use to resign WebDriverAgent.")
        {
            IsRequired = false,
            ArgumentHelpName = "path",
            Arity = ArgumentArity.ZeroOrOne,
        };

        // ExistingOnly makes parsing fail when the given license path does not name an existing
        // file, before the handler runs.
        var oemLicense = new Option<FileInfo>("--oemLicense", "The path to an OEM license for the Eggplant Gateway for iOS (for OEM partners only)")
        {
            IsRequired = false,
            ArgumentHelpName = "path",
            Arity = ArgumentArity.ZeroOrOne,
        }.ExistingOnly();

        var developerCertificatePassword = new Option<string>("--developerCertificatePassword", "The password to use to retrieve the private key of the developer certificate.")
        {
            IsRequired = false,
            ArgumentHelpName = "password",
            Arity = ArgumentArity.ZeroOrOne,
        };

        // One option reachable through either -k or --developerDiskLocation; the value may be a
        // directory path or a repository URL.
        var developerDiskLocation = new Option<string>(
            new[]
            {
                "-k",
                "--developerDiskLocation",
            },
            "The path to the directory which stores the Developer Disks images. Alternatively you can specify the root url of a repository containing the developer disks.")
        {
            IsRequired = false,
            ArgumentHelpName = "Path or url",
            Arity = ArgumentArity.ZeroOrOne,
        };

        // Defaults to 100. The validator below limits any explicit value to the range 1 through
        // 100, inclusive.
        var screenQuality = new Option<int>("--screenQuality", () => 100, "The image quality used when capturing the screen of your iOS device. Must be a value between 1 and 100, where 1 is the lowest quality and 100 is the highest quality.")
        {
            IsRequired = false,
            Arity = ArgumentArity.ZeroOrOne,
        };

        var scalingFactor = new Option<int>("--scalingFactor", () => 100, "The percentage value used to apply downscaling on the screenshots generated by the MJPEG screenshots broadcaster. Must be in range 1..100. `100` is by default, which means that screenshots are not downscaled.")
        {
            IsRequired = false,
            Arity = ArgumentArity.ZeroOrOne,
        };

        // Runs after parsing. A value of 0 or 101 sets ErrorMessage and fails the parse, while 1
        // and 100 pass. Setting ErrorMessage is the only way this validator rejects a value.
        screenQuality.AddValidator((optionResult) =>
        {
            var screenQualityOption = optionResult.Option as Option<int>;
            if (screenQualityOption is null)
            {
                optionResult.ErrorMessage = "Invalid image quality option.";
            }

            var screenQualityValue = optionResult.GetValueForOption(screenQualityOption);
            if (screenQualityValue < 1 || screenQualityValue > 100)
            {
                optionResult.ErrorMessage = "The image quality value should be between 1 and 100, where 1 is the lowest quality and 100 is the highest quality.";
            }
        });

        // Defaults to false, so SpringBoard is only restarted when the flag is given.
        var restartSpringboard = new Option<bool>("--restartSpringboard", () => false, "Restarts the SpringBoard application on your iOS device. This helps ensure the device is in a consistent state when starting a test.")
        {
            IsRequired = false,
            Arity = ArgumentArity.ZeroOrOne,
        };

        var driverVersion = new Option<iOSDriverVersion?>("--iOSDriverVersion", () => null, "The iOS driver version.")
        {
            IsRequired = false,
            IsHidden = true,
            Arity = ArgumentArity.ZeroOrOne,
        };

        command.AddOption(name);
        command.AddOption(udid);
        command.AddOption(provisioningProfile);
        command.AddOption(developerCertificate);
        command.AddOption(developerCertificatePassword);
        command.AddOption(developerDiskLocation);
        command.AddOption(oemLicense);
        command.AddOption(screenQuality);
        command.AddOption(scalingFactor);
        command.AddOption(restartSpringboard);
        command.AddOption(driverVersion);
        command.AddOption(this.subsampling420Option);

        var binder = new iOSGatewayOptionsBinder(
            name,
            this.subsampling420Option,
            udid,
            provisioningProfile,
            developerCertificate,
            developerCertificatePassword,
            developerDiskLocation,
            oemLicense,
            screenQuality,
            scalingFactor,
            restartSpringboard,
            driverVersion);

        command.SetHandler(this.gatewayOperations.AddiOS, binder, this.settingsStoreBinder);

        return command;
    }

    /// <summary>
    /// Builds "setup ios" with only a --udid option. The DeviceServiceProviderBinder receives true
    /// as its last argument here, while every iOS library command passes false.
    /// </summary>
    private Command SetupiOSCommand()
    {
        var setup = new Command("ios", "Configure an iOS device for H.264 streaming");
        var udid = this.CreateUdidOption();
        setup.AddOption(udid);

        setup.SetHandler(this.gatewayOperations.SetupiOS, udid, new DeviceServiceProviderBinder(this.SettingsOption, this.LogOption, this.LogLevelOption, true));

        return setup;
    }

    /// <summary>
    /// Each call creates a new option reachable as --udid or -u, with an empty-string default and
    /// Validate.Udid attached as its validator. Because no instance is reused, the commands that
    /// call this never share a --udid option.
    /// </summary>
    private Option<string> CreateUdidOption()
    {
        var udid = new Option<string>(
            new[]
            {
                "--udid",
                "-u",
            },
            () => string.Empty,
            "The UDID of the iOS device. You can omit this parameter if exactly one iOS device is connected to your computer.")
        {
            IsRequired = false,
            Arity = ArgumentArity.ZeroOrOne,
        };
        udid.AddValidator(Validate.Udid);

        return udid;
    }

    /// <summary>
    /// Builds the "ios" group. --style is registered globally here, so all seven subcommands
    /// inherit it, and the six that bind a ConsoleWriterBinder read that inherited value.
    /// </summary>
    public virtual Command iOSLibraryCommand()
    {
        var iOSCommand = new Command("ios", "Library of iOS device commands.");
        iOSCommand.AddGlobalOption(this.consoleWriteStyleOption);
        iOSCommand.AddCommand(this.ListDevicesCommand(this.iOSDeviceCommands));
        iOSCommand.AddCommand(this.GetDeviceInfoCommand(this.iOSDeviceCommands));
        iOSCommand.AddCommand(this.UninstallApplicationsCommand(this.iOSDeviceCommands));
        iOSCommand.AddCommand(this.InstallApplicationsCommand(this.iOSDeviceCommands));
        iOSCommand.AddCommand(this.ListInstalledApplicationsCommand(this.iOSDeviceCommands));
        iOSCommand.AddCommand(this.SetDeveloperModeCommand(this.iOSDeviceCommands));
        iOSCommand.AddCommand(this.StartTunnelCommand(this.iOSDeviceCommands));
        return iOSCommand;
    }

    /// <summary>
    /// Builds its own GatewaySettingsStoreBinder instead of reading the field, so it works even
    /// when no root builder has run. A null library throws ArgumentNullException.
    /// </summary>
    public virtual Command StartTunnelCommand(iOSDeviceCommands library)
    {
        if (library is null)
        {
            throw new ArgumentNullException(nameof(library));
        }

        var startTunnelCommand = new Command("start-tunnel", "Start the tunnel for commands.");

        var settingsStore = new GatewaySettingsStoreBinder(
            this.UseEnvironmentVariables,
            this.SettingsStoreTypeOption,
            this.SettingsOption,
            this.LogLevelOption,
            this.LogOption,
            this.fileSystem,
            this.gatewayOperations.Gateways);

        startTunnelCommand.SetHandler(library.StartTunnel, settingsStore, Bind.FromServiceProvider<CancellationToken>());

        return startTunnelCommand;
    }

    /// <summary>
    /// --mode is a required integer and --udid is optional. SetDeveloperMode receives both, along
    /// with a device service provider, a console writer and the cancellation token.
    /// </summary>
    public virtual Command SetDeveloperModeCommand(iOSDeviceCommands library)
    {
        if (library is null)
        {
            throw new ArgumentNullException(nameof(library));
        }

        var developerModeCommand = new Command("developerMode", "Sets the developer mode");
        var mode = new Option<int>("--mode", "The desired developer mode") { IsRequired = true };
        // A plain --udid option: default arity, no -u alias and no Validate.Udid check, unlike the
        // one built by CreateUdidOption.
        var udid = new Option<string>("--udid", "The udid of the iOS device.") { IsRequired = false };

        developerModeCommand.AddOption(udid);
        developerModeCommand.AddOption(mode);

        developerModeCommand.SetHandler(library.SetDeveloperMode, udid, mode, new DeviceServiceProviderBinder(this.SettingsOption, this.LogOption, this.LogLevelOption, false), new ConsoleWriterBinder(this.consoleWriteStyleOption, this.VerboseOption), Bind.FromServiceProvider<CancellationToken>());

        return developerModeCommand;
    }

    /// <summary>
    /// Registers no options of its own. GetDevices receives the device service provider, the
    /// console writer and the cancellation token.
    /// </summary>
    public virtual Command ListDevicesCommand(iOSDeviceCommands library)
    {
        if (library is null)
        {
            throw new ArgumentNullException(nameof(library));
        }

        var listCommand = new Command("list", "Lists the devices.");

        listCommand.SetHandler(library.GetDevices, new DeviceServiceProviderBinder(this.SettingsOption, this.LogOption, this.LogLevelOption, false), new ConsoleWriterBinder(this.consoleWriteStyleOption, this.VerboseOption), Bind.FromServiceProvider<CancellationToken>());

        return listCommand;
    }

    /// <summary>
    /// --udid is optional. GetDeviceInfo receives it together with the device service provider,
    /// console writer and cancellation token.
    /// </summary>
    public virtual Command GetDeviceInfoCommand(iOSDeviceCommands library)
    {
        if (library is null)
        {
            throw new ArgumentNullException(nameof(library));
        }

        var infoCommand = new Command("info", "Get the device information.");
        var udid = new Option<string>("--udid", "The udid of the iOS device.") { IsRequired = false };
        infoCommand.AddOption(udid);

        infoCommand.SetHandler(library.GetDeviceInfo, udid, new DeviceServiceProviderBinder(this.SettingsOption, this.LogOption, this.LogLevelOption, false), new ConsoleWriterBinder(this.consoleWriteStyleOption, this.VerboseOption), Bind.FromServiceProvider<CancellationToken>());

        return infoCommand;
    }

    /// <summary>
    /// --appId is required, so parsing fails when no application identifier is given; --udid stays
    /// optional.
    /// </summary>
    public virtual Command UninstallApplicationsCommand(iOSDeviceCommands library)
    {
        if (library is null)
        {
            throw new ArgumentNullException(nameof(library));
        }

        var uninstallCommand = new Command("uninstall", "Uninstalls the application in the specified device.");
        var udid = new Option<string>("--udid", "The udid of the iOS device.") { IsRequired = false };
        var appId = new Option<string>("--appId", "The application identifier to uninstall.") { IsRequired = true };

        uninstallCommand.AddOption(udid);
        uninstallCommand.AddOption(appId);

        uninstallCommand.SetHandler(library.UninstallApplication, udid, appId, new DeviceServiceProviderBinder(this.SettingsOption, this.LogOption, this.LogLevelOption, false), new ConsoleWriterBinder(this.consoleWriteStyleOption, this.VerboseOption), Bind.FromServiceProvider<CancellationToken>());

        return uninstallCommand;
    }

    /// <summary>
    /// --appFullPath is required and must name an existing file, which ExistingOnly enforces at
    /// parse time.
    /// </summary>
    public virtual Command InstallApplicationsCommand(iOSDeviceCommands library)
    {
        if (library is null)
        {
            throw new ArgumentNullException(nameof(library));
        }

        var installCommand = new Command("install", "Installs the application in the specified device.");
        var udid = new Option<string>("--udid", "The udid of the iOS device.") { IsRequired = false };
        var appFullPath = new Option<FileInfo>("--appFullPath", "The full path to the application to install.") { IsRequired = true }.ExistingOnly();

        installCommand.AddOption(udid);
        installCommand.AddOption(appFullPath);

        installCommand.SetHandler(library.InstallApplication, udid, appFullPath, new DeviceServiceProviderBinder(this.SettingsOption, this.LogOption, this.LogLevelOption, false), new ConsoleWriterBinder(this.consoleWriteStyleOption, this.VerboseOption), Bind.FromServiceProvider<CancellationToken>());

        return installCommand;
    }

    /// <summary>
    /// When --list is omitted it takes default(InstalledApplicationType), the enum's zero value.
    /// </summary>
    public virtual Command ListInstalledApplicationsCommand(iOSDeviceCommands library)
    {
        if (library is null)
        {
            throw new ArgumentNullException(nameof(library));
        }

        var appsCommand = new Command("apps", "Lists the applications installed in the specified device.");
        var udid = new Option<string>("--udid", "The UDID of the iOS device.") { IsRequired = false };
        var list = new Option<InstalledApplicationType>("--list", () => default, "The type of applications listed.") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };

        appsCommand.AddOption(udid);
        appsCommand.AddOption(list);

        appsCommand.SetHandler(library.ListInstalledApplications, udid, list, new DeviceServiceProviderBinder(this.SettingsOption, this.LogOption, this.LogLevelOption, false), new ConsoleWriterBinder(this.consoleWriteStyleOption, this.VerboseOption), Bind.FromServiceProvider<CancellationToken>());

        return appsCommand;
    }

    /// <summary>
    /// Holds only the list-readers subcommand.
    /// </summary>
    public virtual Command RdpLibraryCommand()
    {
        var rdpCommand = new Command("rdp", "Library of rdp commands.");
        rdpCommand.AddCommand(this.ListReadersCommand());
        return rdpCommand;
    }

    /// <summary>
    /// --style is added locally because the rdp group does not register it globally.
    /// </summary>
    private Command ListReadersCommand()
    {
        var listReaders = new Command("list-readers", "List reader names for smartcard.");
        listReaders.AddOption(this.consoleWriteStyleOption);
        listReaders.SetHandler(this.gatewayOperations.ListReaders, new ConsoleWriterBinder(this.consoleWriteStyleOption, this.VerboseOption), Bind.FromServiceProvider<CancellationToken>());
        return listReaders;
    }

    /// <summary>
    /// Builds "add rdp" and its "smartcard" child. Options the child also needs are global so it
    /// inherits them: name, host, port, resolution and the seven security flags. Username,
    /// password, domain, monitors and RDP version are local, and the child defines its own optional
    /// username and domain.
    /// </summary>
    private Command AddRdpCommand()
    {
        var command = new Command("rdp", "Add a new Rdp remote connection");

        var name = new Option<string>("--name", "The connection name.")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };
        command.AddGlobalOption(name);

        var serverHostname = new Option<string>("--serverHostname", "The remote server hostname.")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };
        command.AddGlobalOption(serverHostname);

        var serverPort = new Option<int>("--serverPort", "The remote server port number.")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };
        // Default port 3389 when the option is not given.
        serverPort.SetDefaultValue(3389);
        command.AddGlobalOption(serverPort);

        var username = new Option<string>("--username", "The remote server username.")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };
        command.AddOption(username);

        var password = new Option<string>("--password", "The remote server password.")
        {
            IsRequired = false,
            Arity = ArgumentArity.ExactlyOne,
        };
        command.AddOption(password);

        var domain = new Option<string>("--domain", "The remote server domain.")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };
        command.AddOption(domain);

        var resolution = new Option<string>("--resolution", "The remote server resolution.")
        {
            IsRequired = false,
            Arity = ArgumentArity.ExactlyOne,
        };
        command.AddGlobalOption(resolution);

        var numOfMonitors = new Option<int>("--numOfMonitors", "Number of monitors to display in the RDP connection.")
        {
            IsRequired = false,
        };
        command.AddOption(numOfMonitors);
        // Defaults to one monitor.
        numOfMonitors.SetDefaultValue(1);

        var rdpVersion = new Option<int?>("--rdpVersion", "The FreeRDP version for Eggplant Gateway RDP connection. [2|3]")
        {
            IsRequired = false,
        };
        command.AddOption(rdpVersion);
        // Defaults to null; the validator below accepts null as well as 2 or 3.
        rdpVersion.SetDefaultValue(null);

        // Security defaults: rdp, tls, nla, authentication, security negotiation and
        // ignore-certificate are true, while extended security is false.
        var rdpSecurity = new Option<bool>("--rdpSecurity", "The RDP security setting for Eggplant Gateway RDP connection.")
        {
            IsRequired = false,
        };
        command.AddGlobalOption(rdpSecurity);
        rdpSecurity.SetDefaultValue(true);

        var tlsSecurity = new Option<bool>("--tlsSecurity", "The TLS security setting for Eggplant Gateway RDP connection.")
        {
            IsRequired = false,
        };
        command.AddGlobalOption(tlsSecurity);
        tlsSecurity.SetDefaultValue(true);

        var nlaSecurity = new Option<bool>("--nlaSecurity", "The NLA security setting for Eggplant Gateway RDP connection.")
        {
            IsRequired = false,
        };
        command.AddGlobalOption(nlaSecurity);
        nlaSecurity.SetDefaultValue(true);

        var extSecurity = new Option<bool>("--extSecurity", "The NLA extended security setting for Eggplant Gateway RDP connection.")
        {
            IsRequired = false,
        };
        command.AddGlobalOption(extSecurity);
        extSecurity.SetDefaultValue(false);

        var authentication = new Option<bool>("--authentication", "The setting to perform authentication security for Eggplant Gateway RDP connection.")
        {
            IsRequired = false,
        };
        command.AddGlobalOption(authentication);
        authentication.SetDefaultValue(true);

        var securityNegotiation = new Option<bool>("--securityNegotiation", "The security negotiate security setting for Eggplant Gateway RDP connection.")
        {
            IsRequired = false,
        };
        command.AddGlobalOption(securityNegotiation);
        securityNegotiation.SetDefaultValue(true);

        var ignoreCertificate = new Option<bool>("--ignoreCertificate", "The setting to ignore certificate for Eggplant Gateway RDP connection.")
        {
            IsRequired = false,
        };
        command.AddGlobalOption(ignoreCertificate);
        ignoreCertificate.SetDefaultValue(true);

        // Accepts null, 2 or 3; a value such as 4 sets the error. Any exception while converting
        // the value is caught and reported with the same message.
        rdpVersion.AddValidator((optionResult) =>
        {
            var rdpVersionOption = optionResult.Option as Option<int?>;
            try
            {
                var rdpVersionValue = optionResult.GetValueForOption(rdpVersionOption);
                if (rdpVersionValue != 2 && rdpVersionValue != 3 && rdpVersionValue != null)
                {
                    optionResult.ErrorMessage = "RDP version are invalid. Please provide supported version: 2 or 3";
                }
            }
            catch
            {
                optionResult.ErrorMessage = "RDP version are invalid. Please provide supported version: 2 or 3";
            }
        });

        // The child is built with the same option instances, so values given for these options
        // reach the smartcard binder as well.
        var smartcardCommand = this.AddRdpSmartcardCommand(name, serverHostname, serverPort, resolution, rdpSecurity, tlsSecurity, nlaSecurity, extSecurity, authentication, securityNegotiation, ignoreCertificate, numOfMonitors);
        command.AddCommand(smartcardCommand);

        command.AddOption(this.subsampling444Option);

        // Fresh --pin and --readerName options that are never registered on any command fill those
        // binder slots, so a plain rdp connection parses no pin or reader value. The last argument
        // is false here and true in the smartcard handler.
        command.SetHandler(
            this.gatewayOperations.AddRdp,
            new RdpGatewayOptionsBinder(name, this.subsampling444Option, serverHostname, username, password, new Option<string>("--pin"), new Option<string>("--readerName"), serverPort, domain, resolution, rdpVersion, rdpSecurity, tlsSecurity, nlaSecurity, extSecurity, authentication, securityNegotiation, ignoreCertificate, numOfMonitors, false),
            this.settingsStoreBinder);

        return command;
    }

    /// <summary>
    /// Builds "rdp smartcard". Username and domain are optional here, the pin is required and the
    /// reader name is optional. All other values come through the inherited options passed in.
    /// </summary>
    private Command AddRdpSmartcardCommand(Option<string> name, Option<string> serverHostname, Option<int> serverPort, Option<string> resolution, Option<bool> rdpSecurity, Option<bool> tlsSecurity, Option<bool> nlaSecurity, Option<bool> extSecurity, Option<bool> authentication, Option<bool> securityNegotiation, Option<bool> ignoreCertificate, Option<int> numOfMonitors)
    {
        var smartcardCommand = new Command("smartcard", "Add a new Rdp remote connection using smartcard logon. Refer to https://docs.gateway.example/gateway/FreeRDP/#creating-a-connection-with-smart-card-authentication.");

        var username = new Option<string>("--username", "The remote server username.")
        {
            IsRequired = false,
            Arity = ArgumentArity.ExactlyOne,
        };
        smartcardCommand.AddOption(username);

        var domain = new Option<string>("--domain", "The remote server domain.")
        {
            IsRequired = false,
            Arity = ArgumentArity.ExactlyOne,
        };
        smartcardCommand.AddOption(domain);

        var pin = new Option<string>("--pin", "The smart card pin.")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };
        smartcardCommand.AddOption(pin);

        var readerName = new Option<string>("--readerName", "The name of smartcard reader to use. Use 'rdp --list-readers' command to view your readers.")
        {
            IsRequired = false,
        };
        smartcardCommand.AddOption(readerName);

        // Passes only when the first child result of the parent command is named "smartcard".
        // Otherwise the usage message is appended to any existing error. For example, options
        // placed between "rdp" and "smartcard" become the parent's first children and trigger the
        // message.
        smartcardCommand.AddValidator(commandResult =>
        {
            if (commandResult.Parent != null && commandResult.Parent.Children[0].Symbol.Name != "smartcard")
            {
                commandResult.ErrorMessage += $"Failed to add RDP connection.\nInvalid keyword 'smartcard' usage: Use 'epgw add rdp smartcard [option]'";
            }
        });

        smartcardCommand.AddOption(this.subsampling444Option);

        // Unregistered --password and --rdpVersion options fill those slots, so neither value is
        // parsed for a smartcard connection.
        smartcardCommand.SetHandler(
            this.gatewayOperations.AddRdp,
            new RdpGatewayOptionsBinder(name, this.subsampling444Option, serverHostname, username, new Option<string>("--password"), pin, readerName, serverPort, domain, resolution, new Option<int?>("--rdpVersion"), rdpSecurity, tlsSecurity, nlaSecurity, extSecurity, authentication, securityNegotiation, ignoreCertificate, numOfMonitors, true),
            this.settingsStoreBinder);

        return smartcardCommand;
    }

    /// <summary>
    /// Builds "add sauce-browser". Each of the three credential properties is read once into a
    /// local, because every read creates a new Option and the binders need the instance that is
    /// registered on the command.
    /// </summary>
    public Command AddSauceBrowserCommand()
    {
        var command = new Command("sauce-browser", "Add a new sauce browser connection");

        var name = this.NameOption;
        var user = this.UserOption;
        var apiKey = this.ApiKeyOption;
        var dataCenter = this.DataCenterOption;

        // Defaults when omitted: platform "Windows 10", browser "chrome", version "98", resolution
        // "1400x1050" and start URL "about:blank".
        var platformName = new Option<string>(
            "--platformName",
            () => "Windows 10",
            "The platfrom name")
        {
            IsRequired = false,
            Arity = ArgumentArity.ZeroOrOne,
        };

        var browserName = new Option<string>(
            "--browserName",
            () => "chrome",
            "The browser name")
        {
            IsRequired = false,
            Arity = ArgumentArity.ZeroOrOne,
        };

        var browserVersion = new Option<string>(
            "--browserVersion",
            () => "98",
            "The browser version")
        {
            IsRequired = false,
            Arity = ArgumentArity.ZeroOrOne,
        };

        var screenResolution = new Option<string>(
            "--screenResolution",
            () => "1400x1050",
            "The screen resolution")
        {
            IsRequired = false,
            Arity = ArgumentArity.ZeroOrOne,
        };

        // --tunnelIdentifier and --tunnelName are two aliases of one option; --parentTunnel and
        // --tunnelOwner below are paired in the same way.
        var tunnelIdentifierOption = new Option<string>(
            new[]
            {
                "--tunnelIdentifier",
                "--tunnelName",
            },
            "The tunnel identifier")
        {
            IsRequired = false,
            Arity = ArgumentArity.ZeroOrOne,
        };

        var parentTunnel = new Option<string>(
            new[]
            {
                "--parentTunnel",
                "--tunnelOwner",
            },
            "The parent tunnel")
        {
            IsRequired = false,
            Arity = ArgumentArity.ZeroOrOne,
        };

        var url = new Option<string>(
            "--url",
            () => "about:blank",
            "The start url")
        {
            IsRequired = false,
            Arity = ArgumentArity.ZeroOrOne,
        };

        command.AddOption(name);
        command.AddOption(user);
        command.AddOption(apiKey);
        command.AddOption(dataCenter);
        command.AddOption(platformName);
        command.AddOption(browserName);
        command.AddOption(browserVersion);
        command.AddOption(screenResolution);
        command.AddOption(tunnelIdentifierOption);
        command.AddOption(parentTunnel);
        command.AddOption(url);
        command.AddOption(this.subsampling420Option);

        // The user, key and data-center options feed both this client binder and the gateway
        // options binder, so the same parsed credentials reach AddSauceBrowser twice: inside the
        // options and through the client.
        var sauceApiClientBinder = new SauceClientBinder<SauceApiClient>(user, apiKey, dataCenter, this.LogOption, this.LogLevelOption, this.SettingsOption);

        var binder = new SauceBrowserGatewayOptionsBinder(
            name,
            this.subsampling420Option,
            browserName,
            browserVersion,
            platformName,
            tunnelIdentifierOption,
            parentTunnel,
            url,
            screenResolution,
            apiKey,
            dataCenter,
            user);

        command.SetHandler(
            this.gatewayOperations.AddSauceBrowser,
            binder,
            this.settingsStoreBinder,
            sauceApiClientBinder);

        return command;
    }

    /// <summary>
    /// Builds "add sauce-device". Platform and device names are required. App, bundle ID, package
    /// and activity are optional but checked against each other by the validators below. Here
    /// --tunnelName and --tunnelOwner are separate options without the aliases sauce-browser uses.
    /// </summary>
    public Command AddSauceDeviceCommand()
    {
        var command = new Command("sauce-device", "Add a new sauce device connection");

        var name = this.NameOption;
        var user = this.UserOption;
        var apiKey = this.ApiKeyOption;
        var dataCenter = this.DataCenterOption;

        var platformName = new Option<string>(
            "--platformName",
            "The platform name, such as iOS or Android")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };

        var deviceName = new Option<string>(
            "--deviceName",
            "The device name")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };
        var app = new Option<string>(
            "--app",
            "The application to run")
        {
            IsRequired = false,
            Arity = ArgumentArity.ExactlyOne,
        };

        var bundleId = new Option<string>(
            "--bundleId",
            "The bundleId of the application to run (iOS)")
        {
            IsRequired = false,
            Arity = ArgumentArity.ExactlyOne,
        };
        var appPackage = new Option<string>(
            "--appPackage",
            "The application package to run (Android)")
        {
            IsRequired = false,
            Arity = ArgumentArity.ExactlyOne,
        };
        var appActivity = new Option<string>(
            "--appActivity",
            "The app activity to run in the specified app package")
        {
            IsRequired = false,
            Arity = ArgumentArity.ExactlyOne,
        };

        var url = new Option<string>("--url", "The start url")
        {
            IsRequired = false,
            Arity = ArgumentArity.ZeroOrOne,
        };
        var browserName = new Option<string>("--browserName", () => "chrome", "The browser name")
        {
            IsRequired = false,
            Arity = ArgumentArity.ZeroOrOne,
        };

        var tunnelName = new Option<string>("--tunnelName", "The tunnel name")
        {
            IsRequired = false,
            Arity = ArgumentArity.ZeroOrOne,
        };
        var tunnelOwner = new Option<string>("--tunnelOwner", "The tunnel owner")
        {
            IsRequired = false,
            Arity = ArgumentArity.ZeroOrOne,
        };
        var injectImagePath = new Option<string>("--injectImagePath", "Inject an image into a Sauce Labs session") { IsRequired = false, Arity = ArgumentArity.ZeroOrOne };

        // When --bundleId is present and the platform name lowercases to "android", the parse
        // fails, so "Android" and "ANDROID" both trigger it.
        command.AddValidator(commandResult =>
        {
            if (commandResult.Children.Any(sr => sr.Symbol is IdentifierSymbol isr && isr.HasAlias("--bundleId")))
            {
                if (commandResult.Children.Any(sr => sr.GetValueForOption(platformName).ToString().ToLower().Equals("android")))
                {
                    commandResult.ErrorMessage = "Argument '--bundleId' cannot be used with Android devices.";
                }
            }
        });

        // The mirror check: --appPackage together with a platform that lowercases to "ios" sets
        // the error.
        command.AddValidator(commandResult =>
        {
            if (commandResult.Children.Any(sr => sr.Symbol is IdentifierSymbol isr && isr.HasAlias("--appPackage")))
            {
                if (commandResult.Children.Any(sr => sr.GetValueForOption(platformName).ToString().ToLower().Equals("ios")))
                {
                    commandResult.ErrorMessage = "Argument '--appPackage' cannot be used with iOS devices.";
                }
            }
        });

        // Fails when exactly one of --appPackage and --appActivity is given; both or neither pass.
        // Since && binds tighter than ||, the condition reads as (package and not activity) or
        // (activity and not package).
        command.AddValidator(commandResult =>
        {
            if (commandResult.Children.Any(sr => sr.Symbol is IdentifierSymbol isr && isr.HasAlias("--appPackage")) && !commandResult.Children.Any(sr => sr.Symbol is IdentifierSymbol isr && isr.HasAlias("--appActivity")) || !commandResult.Children.Any(sr => sr.Symbol is IdentifierSymbol isr && isr.HasAlias("--appPackage")) && commandResult.Children.Any(sr => sr.Symbol is IdentifierSymbol isr && isr.HasAlias("--appActivity")))
            {
                commandResult.ErrorMessage = "Arguments '--appPackage' and '--appActivity must be used together.";
            }
        });

        command.AddOption(name);
        command.AddOption(user);
        command.AddOption(apiKey);
        command.AddOption(dataCenter);
        command.AddOption(platformName);
        command.AddOption(deviceName);
        command.AddOption(app);
        command.AddOption(bundleId);
        command.AddOption(appPackage);
        command.AddOption(appActivity);
        command.AddOption(url);
        command.AddOption(browserName);
        command.AddOption(tunnelOwner);
        command.AddOption(tunnelName);
        command.AddOption(injectImagePath);
        command.AddOption(this.subsampling420Option);

        // Shares the registered credential instances with the options binder, as in sauce-browser.
        var sauceApiClientBinder = new SauceClientBinder<SauceApiClient>(user, apiKey, dataCenter, this.LogOption, this.LogLevelOption, this.SettingsOption);
        var binder = new SauceDeviceGatewayOptionsBinder(
            name,
            this.subsampling420Option,
            apiKey,
            dataCenter,
            user,
            deviceName,
            platformName,
            app,
            bundleId,
            appPackage,
            appActivity,
            url,
            browserName,
            injectImagePath,
            tunnelName,
            tunnelOwner);

        command.SetHandler(this.gatewayOperations.AddSauceDevice, binder, this.settingsStoreBinder, sauceApiClientBinder);

        return command;
    }

    /// <summary>
    /// Builds "add sauce-emulator". It adds a required platform version to the device-style
    /// options, uses the same tunnel alias pairs as sauce-browser, and attaches no cross-option
    /// validators.
    /// </summary>
    public Command AddSauceEmulatorCommand()
    {
        var command = new Command("sauce-emulator", "Add a new sauce emulator connection");

        var name = this.NameOption;
        var user = this.UserOption;
        var apiKey = this.ApiKeyOption;
        var dataCenter = this.DataCenterOption;

        var platformName = new Option<string>("--platformName", "The platform name, such as iOS or Android")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };

        var platformVersion = new Option<string>("--platformVersion", "The platform version")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };

        var deviceName = new Option<string>("--deviceName", "The device name")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };
        var app = new Option<string>("--app", "The application to run")
        {
            IsRequired = false,
            Arity = ArgumentArity.ExactlyOne,
        };

        var url = new Option<string>("--url", "The start url")
        {
            IsRequired = false,
            Arity = ArgumentArity.ZeroOrOne,
        };
        var browserName = new Option<string>("--browserName", () => "chrome", "The browser name")
        {
            IsRequired = false,
            Arity = ArgumentArity.ZeroOrOne,
        };
        var tunnelName = new Option<string>(
            new[]
            {
                "--tunnelIdentifier",
                "--tunnelName",
            },
            "The tunnel identifier")
        {
            IsRequired = false,
            Arity = ArgumentArity.ZeroOrOne,
        };
        var tunnelOwner = new Option<string>(
            new[]
            {
                "--parentTunnel",
                "--tunnelOwner",
            },
            "The parent tunnel")
        {
            IsRequired = false,
            Arity = ArgumentArity.ZeroOrOne,
        };

        command.AddOption(name);
        command.AddOption(user);
        command.AddOption(apiKey);
        command.AddOption(dataCenter);
        command.AddOption(platformName);
        command.AddOption(platformVersion);
        command.AddOption(deviceName);
        command.AddOption(app);
        command.AddOption(url);
        command.AddOption(browserName);
        command.AddOption(tunnelName);
        command.AddOption(tunnelOwner);
        command.AddOption(this.subsampling420Option);

        var sauceApiClientBinder = new SauceClientBinder<SauceApiClient>(user, apiKey, dataCenter, this.LogOption, this.LogLevelOption, this.SettingsOption);

        var binder = new SauceEmulatorGatewayOptionsBinder(
            name,
            this.subsampling420Option,
            apiKey,
            dataCenter,
            user,
            platformVersion,
            browserName,
            deviceName,
            platformName,
            tunnelName,
            tunnelOwner,
            app,
            url);

        command.SetHandler(this.gatewayOperations.AddSauceEmulator, binder, this.settingsStoreBinder, sauceApiClientBinder);

        return command;
    }

    /// <summary>
    /// Expression-bodied, so every read builds a new required --user option. Callers read it once
    /// and reuse the local so that the command and the binders share one instance.
    /// </summary>
    public Option<string> UserOption => new Option<string>(["--user"], "The SauceLabs user") { IsRequired = true, Arity = ArgumentArity.ExactlyOne };

    /// <summary>
    /// Builds a new required --apiKey option on each read, the same as UserOption.
    /// </summary>
    public Option<string> ApiKeyOption => new Option<string>(["--apiKey"], "The SauceLabs API key") { IsRequired = true, Arity = ArgumentArity.ExactlyOne };

    /// <summary>
    /// Each read builds a new required --dataCenter option with ValidateDataCenter attached, so
    /// every command gets its own validated instance.
    /// </summary>
    public Option<string> DataCenterOption
    {
        get
        {
            var opt = new Option<string>(["--dataCenter"], "The SauceLabs data center") { IsRequired = true, Arity = ArgumentArity.ExactlyOne };
            opt.AddValidator(this.ValidateDataCenter);
            return opt;
        }
    }

    /// <summary>
    /// Throws ArgumentNullException for a null result. Otherwise it reads the parsed value and sets
    /// an error when SauceApiClient.KnownDataCenters does not contain it, quoting the rejected
    /// value in the message.
    /// </summary>
    public void ValidateDataCenter(OptionResult optionResult)
    {
        if (optionResult is null)
        {
            throw new ArgumentNullException(nameof(optionResult));
        }

        // GetValueOrDefault gives the converted value, or the type's default when no value was
        // supplied.
        var parsedValue = optionResult.GetValueOrDefault();

        if (!SauceApiClient.KnownDataCenters.Contains(parsedValue))
        {
            optionResult.ErrorMessage = $"{parsedValue} is not a valid data center. Please provide one of the following options: eu-central-1, us-west-1 or apac-southeast-1";
        }
    }

    /// <summary>
    /// Builds the "sauce" group. Both subcommands are hidden from help, and --style is global so
    /// that both inherit it.
    /// </summary>
    public virtual Command SauceLabsCommand()
    {
        var sauceLabsCommand = new Command("sauce", "Library of sauceLabs commands.");
        sauceLabsCommand.AddGlobalOption(this.consoleWriteStyleOption);
        sauceLabsCommand.AddCommand(this.SetLocation(this.sauceLabsCommands));
        sauceLabsCommand.AddCommand(this.WaitForDevice(this.sauceLabsCommands));
        return sauceLabsCommand;
    }

    /// <summary>
    /// Hidden from help. It requires --deviceId and the three credential options, which are read
    /// once so that the client binder and the command share the same instances.
    /// </summary>
    public virtual Command WaitForDevice(SauceLabsCommands library)
    {
        if (library is null)
        {
            throw new ArgumentNullException(nameof(library));
        }

        var waitForDevice = new Command("waitForDevice", "Wait until a device is available.") { IsHidden = true };

        var deviceId = new Option<string>(["--deviceId"], description: "The identifier of the device.") { IsRequired = true };
        waitForDevice.AddOption(deviceId);

        var user = this.UserOption;
        var apiKey = this.ApiKeyOption;
        var dataCenter = this.DataCenterOption;
        var sauceApiClientBinder = new SauceClientBinder<SauceApiClient>(user, apiKey, dataCenter, this.LogOption, this.LogLevelOption, this.SettingsOption);

        waitForDevice.AddOption(user);
        waitForDevice.AddOption(apiKey);
        waitForDevice.AddOption(dataCenter);

        waitForDevice.SetHandler(library.WaitForDevice, deviceId, new ConsoleWriterBinder(this.consoleWriteStyleOption, this.VerboseOption), sauceApiClientBinder, Bind.FromServiceProvider<CancellationToken>());

        return waitForDevice;
    }

    /// <summary>
    /// Hidden from help. Latitude and longitude are required doubles and altitude is an optional
    /// integer. This command binds a SauceOnDemandClient, while every other Sauce command here
    /// binds a SauceApiClient.
    /// </summary>
    public virtual Command SetLocation(SauceLabsCommands library)
    {
        if (library is null)
        {
            throw new ArgumentNullException(nameof(library));
        }

        var setLocationCommand = new Command("setlocation", "setting the device location.") { IsHidden = true };

        var latitude = new Option<double>("--latitude", "latitude of the new location.") { IsRequired = true };
        setLocationCommand.AddOption(latitude);

        var longitude = new Option<double>("--longitude", "longitude of the new location.") { IsRequired = true };
        setLocationCommand.AddOption(longitude);

        var altitude = new Option<int>("--altitude", "altitude of the new location.") { IsRequired = false };
        setLocationCommand.AddOption(altitude);

        var user = this.UserOption;
        var apiKey = this.ApiKeyOption;
        var dataCenter = this.DataCenterOption;
        var sauceOnDemandClientBinder = new SauceClientBinder<SauceOnDemandClient>(user, apiKey, dataCenter, this.LogOption, this.LogLevelOption, this.SettingsOption);
        setLocationCommand.AddOption(user);
        setLocationCommand.AddOption(apiKey);
        setLocationCommand.AddOption(dataCenter);

        setLocationCommand.SetHandler(library.SetLocation, latitude, longitude, altitude, new ConsoleWriterBinder(this.consoleWriteStyleOption, this.VerboseOption), sauceOnDemandClientBinder, Bind.FromServiceProvider<CancellationToken>());

        return setLocationCommand;
    }

    /// <summary>
    /// --style is global for remove, apps and upload. Each subcommand registers its own set of
    /// credential options.
    /// </summary>
    public virtual Command SauceLabsStorageCommand()
    {
        var sauceLabsStorageCommand = new Command("sauce-storage", "Library of sauceLabs storage commands.");
        sauceLabsStorageCommand.AddGlobalOption(this.consoleWriteStyleOption);
        sauceLabsStorageCommand.AddCommand(this.RemoveAppsCommand(this.sauceLabsStorageCommands));
        sauceLabsStorageCommand.AddCommand(this.ListAppsCommand(this.sauceLabsStorageCommands));
        sauceLabsStorageCommand.AddCommand(this.UploadAppCommand(this.sauceLabsStorageCommands));
        return sauceLabsStorageCommand;
    }

    /// <summary>
    /// --appName is required here. The credentials and the API client binder come from locals read
    /// once.
    /// </summary>
    public virtual Command RemoveAppsCommand(SauceLabsStorageCommands library)
    {
        if (library is null)
        {
            throw new ArgumentNullException(nameof(library));
        }

        var removeAppsCommand = new Command("remove", "Removes the application from SauceLabs app storage.");
        var appName = new Option<string>("--appName", "The name of the application to remove.") { IsRequired = true };
        removeAppsCommand.AddOption(appName);

        var user = this.UserOption;
        var apiKey = this.ApiKeyOption;
        var dataCenter = this.DataCenterOption;
        var sauceApiClientBinder = new SauceClientBinder<SauceApiClient>(user, apiKey, dataCenter, this.LogOption, this.LogLevelOption, this.SettingsOption);
        removeAppsCommand.AddOption(user);
        removeAppsCommand.AddOption(apiKey);
        removeAppsCommand.AddOption(dataCenter);

        removeAppsCommand.SetHandler(library.RemoveApp, appName, new ConsoleWriterBinder(this.consoleWriteStyleOption, this.VerboseOption), sauceApiClientBinder, Bind.FromServiceProvider<CancellationToken>());

        return removeAppsCommand;
    }

    /// <summary>
    /// --appName is optional for listing, unlike remove, so the handler may receive null.
    /// </summary>
    public virtual Command ListAppsCommand(SauceLabsStorageCommands library)
    {
        if (library is null)
        {
            throw new ArgumentNullException(nameof(library));
        }

        var listAppCommand = new Command("apps", "Lists the applications in the SauceLabs app storage.");
        var appName = new Option<string>("--appName", "The name of the applications to list.") { IsRequired = false };
        listAppCommand.AddOption(appName);

        var user = this.UserOption;
        var apiKey = this.ApiKeyOption;
        var dataCenter = this.DataCenterOption;
        var sauceApiClientBinder = new SauceClientBinder<SauceApiClient>(user, apiKey, dataCenter, this.LogOption, this.LogLevelOption, this.SettingsOption);
        listAppCommand.AddOption(user);
        listAppCommand.AddOption(apiKey);
        listAppCommand.AddOption(dataCenter);

        listAppCommand.SetHandler(library.ListApps, appName, new ConsoleWriterBinder(this.consoleWriteStyleOption, this.VerboseOption), sauceApiClientBinder, Bind.FromServiceProvider<CancellationToken>());

        return listAppCommand;
    }

    /// <summary>
    /// --path is an optional FileInfo without ExistingOnly, so a path to a missing file is not
    /// rejected at parse time.
    /// </summary>
    public virtual Command UploadAppCommand(SauceLabsStorageCommands library)
    {
        if (library is null)
        {
            throw new ArgumentNullException(nameof(library));
        }

        var uploadAppCommand = new Command("upload", "Uploads an app to the the SauceLabs app storage.");
        var path = new Option<FileInfo>("--path", "The path to the application to upload.") { IsRequired = false };
        uploadAppCommand.AddOption(path);

        var user = this.UserOption;
        var apiKey = this.ApiKeyOption;
        var dataCenter = this.DataCenterOption;
        var sauceApiClientBinder = new SauceClientBinder<SauceApiClient>(user, apiKey, dataCenter, this.LogOption, this.LogLevelOption, this.SettingsOption);
        uploadAppCommand.AddOption(user);
        uploadAppCommand.AddOption(apiKey);
        uploadAppCommand.AddOption(dataCenter);

        uploadAppCommand.SetHandler(library.UploadApp, path, new ConsoleWriterBinder(this.consoleWriteStyleOption, this.VerboseOption), sauceApiClientBinder, Bind.FromServiceProvider<CancellationToken>());

        return uploadAppCommand;
    }

    /// <summary>
    /// Builds "add screenshot" with the shared --name, the 4:4:4 subsampling option and a required
    /// --imagePath.
    /// </summary>
    public Command AddScreenshotCommand()
    {
        var command = new Command("screenshot", "Add a new screenshotSUT connection.");

        var name = this.NameOption;

        var imagePath = new Option<string>("--imagePath", "The image path.") { IsRequired = true, Arity = ArgumentArity.ZeroOrOne };

        command.AddOption(name);
        command.AddOption(this.subsampling444Option);
        command.AddOption(imagePath);

        command.SetHandler(this.gatewayOperations.AddScreenshot, new ScreenshotOptionsBinder(name, this.subsampling444Option, imagePath), this.settingsStoreBinder);

        return command;
    }

    /// <summary>
    /// The options from here to OidcClientIdOption are used only by the service command. As
    /// get-only properties, they hand the same instances to both the command and
    /// ServiceOptionsBinder.
    /// </summary>
    public Option<string> UsernameOption { get; } = new("--username", "Sets the user name to use for Basic authentication.")
    {
        IsRequired = false,
        IsHidden = false,
    };

    public Option<string> PasswordOption { get; } = new("--password", "Sets the password to use for Basic authentication.")
    {
        IsRequired = false,
        IsHidden = false,
    };

    public Option<string> HttpsUrlOption { get; } = new("--httpsUrl", "Sets the URL to use for the HTTPS endpoint.")
    {
        IsRequired = false,
    };

    /// <summary>
    /// Hidden from help, but still parsed when given.
    /// </summary>
    public Option<int> HttpsPortOption { get; } = new("--httpsPort", "Sets the port to use for the HTTPS endpoint.")
    {
        IsRequired = false,
        IsHidden = true,
    };

    public Option<string> HttpsKeyPasswordOption { get; } = new("--httpsKeyPassword", "Sets the password used to protect the private key of the certificate used for the HTTPS endpoint.")
    {
        IsRequired = false,
    };

    public Option<string> HttpsKeyPathOption { get; } = new("--httpsKeyPath", "Sets the path to the private key of the certificate used for the HTTPS endpoint.")
    {
        IsRequired = false,
    };

    public Option<string> HttpsCertPathOption { get; } = new("--httpsCertPath", "Sets the path to the certificate used for the HTTPS endpoint.")
    {
        IsRequired = false,
    };

    public Option<bool> EnableEggcloud { get; } = new("--enableEggcloud", "Enables EggCloud functionality")
    {
        IsRequired = false,
    };

    public Option<int> EggcloudVncPortOption { get; } = new("--eggcloudVncPort", "Sets the port for the EggCloud VNC server.")
    {
        IsRequired = false,
    };

    public Option<string> OidcAuthorityOption { get; } = new("--oidcAuthority", "Sets the endpoint for the OIDC authority.")
    {
        IsRequired = false,
    };

    public Option<string> OidcClientSecretOption { get; } = new("--oidcClientSecret", "Sets the secret for the OIDC client application.")
    {
        IsRequired = false,
    };

    public Option<string> OidcClientIdOption { get; } = new("--oidcClientId", "Sets the ID for the OIDC client application.")
    {
        IsRequired = false,
    };

    /// <summary>
    /// Builds "service". It registers the stdin, basic-auth, HTTPS, EggCloud and OIDC options, then
    /// passes them together with the configuration and environment variables to
    /// ServiceOptionsBinder.
    /// </summary>
    public Command ServiceCommand()
    {
        var serviceCommand = new Command("service", "Launches the Eggplant Gateway Service");

        serviceCommand.AddOption(this.StdInOption);
        serviceCommand.AddOption(this.UsernameOption);
        serviceCommand.AddOption(this.PasswordOption);
        serviceCommand.AddOption(this.HttpsUrlOption);
        serviceCommand.AddOption(this.HttpsPortOption);
        serviceCommand.AddOption(this.HttpsKeyPasswordOption);
        serviceCommand.AddOption(this.HttpsKeyPathOption);
        serviceCommand.AddOption(this.HttpsCertPathOption);
        serviceCommand.AddOption(this.EnableEggcloud);
        serviceCommand.AddOption(this.EggcloudVncPortOption);
        serviceCommand.AddOption(this.OidcAuthorityOption);
        serviceCommand.AddOption(this.OidcClientSecretOption);
        serviceCommand.AddOption(this.OidcClientIdOption);

        // epgw.json is read once when the tree is built, not on each invocation. Because the file
        // is optional, a missing file gives an empty configuration instead of an exception.
        var configuration = new ConfigurationBuilder().AddJsonFile("epgw.json", optional: true).Build();

        var binder = new Keysight.Gateways.Service.ServiceOptionsBinder(
            configuration,
            this.gatewayEnvironmentVariables,
            this.StdInOption,
            this.UsernameOption,
            this.PasswordOption,
            this.HttpsUrlOption,
            this.HttpsPortOption,
            this.HttpsKeyPasswordOption,
            this.HttpsKeyPathOption,
            this.HttpsCertPathOption,
            this.EnableEggcloud,
            this.EggcloudVncPortOption,
            this.OidcAuthorityOption,
            this.OidcClientSecretOption,
            this.OidcClientIdOption);

        serviceCommand.SetHandler(this.gatewayOperations.Service, this.settingsStoreBinder, binder, Bind.FromServiceProvider<CancellationToken>());

        return serviceCommand;
    }

    /// <summary>
    /// Builds "add single-system" with its own required --name. Username, password, resolution and
    /// domain are optional, and scale defaults to 100.
    /// </summary>
    private Command AddSingleSystemCommand()
    {
        var command = new Command("single-system", "Add a new single system remote connection");

        var name = new Option<string>("--name", "The connection name")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };
        command.AddOption(name);

        var username = new Option<string>("--username", "The local machine username")
        {
            IsRequired = false,
            Arity = ArgumentArity.ExactlyOne,
        };
        command.AddOption(username);

        var password = new Option<string>("--password", "The local machine password")
        {
            IsRequired = false,
            Arity = ArgumentArity.ExactlyOne,
        };
        command.AddOption(password);

        var resolution = new Option<string>("--resolution", "The remote server resolution.")
        {
            IsRequired = false,
            Arity = ArgumentArity.ExactlyOne,
        };
        command.AddOption(resolution);

        var domain = new Option<string>("--domain", "The remote server domain.")
        {
            IsRequired = false,
            Arity = ArgumentArity.ExactlyOne,
        };
        command.AddOption(domain);

        command.AddOption(this.subsampling444Option);
        var scale = new Option<int>("--scale", "The remote server scale factor. [100|140|180] ")
        {
            IsRequired = false,
            Arity = ArgumentArity.ExactlyOne,
        };
        scale.SetDefaultValue(100);
        command.AddOption(scale);

        // A non-null value must match ResolutionPattern, for example "1920x1080"; "1920x" does
        // not match. The check is case-insensitive, so
        // "1920X1080" passes. An omitted resolution is null and skips the check. Any exception
        // thrown while reading the value is reported as an invalid resolution.
        resolution.AddValidator((optionResult) =>
        {
            var resolutionOption = optionResult.Option as Option<string>;
            try
            {
                var resolutionValue = optionResult.GetValueForOption(resolutionOption);
                if (resolutionValue != null && !Regex.Match(resolutionValue, ResolutionPattern, RegexOptions.IgnoreCase).Success)
                {
                    optionResult.ErrorMessage = $"{resolutionValue} is not a valid screen resolution.";
                }
            }
            catch
            {
                optionResult.ErrorMessage = $"{resolution} is not a valid screen resolution.";
            }
        });

        var binder = new SingleSystemOptionsBinder(name, this.subsampling444Option, username, password, resolution, domain, scale);

        command.SetHandler(this.gatewayOperations.AddSingleSystem, binder, this.settingsStoreBinder);

        return command;
    }

    /// <summary>
    /// The attribute restricts this builder to Windows 8 or later; SetupGatewayCommands guards its
    /// call with the matching runtime check.
    /// </summary>
    [SupportedOSPlatform("windows8.0")]
    private Command SetupSingleSystemCommand()
    {
        var setup = new Command("single-system", "Setup single system connection by enabling child session in windows system.");

        setup.SetHandler(this.gatewayOperations.SetupSingleSystem, this.settingsStoreBinder, Bind.FromServiceProvider<IConsole>());

        return setup;
    }

    /// <summary>
    /// Builds "add vnc". --address is required and --password defaults to null when omitted.
    /// </summary>
    public Command AddVncCommand()
    {
        var command = new Command("vnc", "Add a new VNC connection");

        var name = this.NameOption;

        var address = new Option<string>("--address", "The VNC server IP address or hostname.")
        {
            IsRequired = true,
            Arity = ArgumentArity.ExactlyOne,
        };

        var password = new Option<string>("--password", () => null, "The VNC auth password.")
        {
            IsRequired = false,
            Arity = ArgumentArity.ZeroOrOne,
        };

        command.AddOption(name);
        command.AddOption(address);
        command.AddOption(password);
        command.AddOption(this.subsampling444Option);

        var binder = new VncSutOptionsBinder(name, this.subsampling444Option, address, password);

        command.SetHandler(this.gatewayOperations.AddVnc, binder, this.settingsStoreBinder);

        return command;
    }

    /// <summary>
    /// Hidden command. --executablePath is required, while working directory and arguments default
    /// to empty strings, and the arguments arrive as a single string value.
    /// </summary>
    public virtual Command WatchCommand()
    {
        var command = new Command("watch", "Watch a child binary of a parent binary. If parent closes then kill the child process.") { IsHidden = true };

        var workingDirectory = new Option<string>("--workingDirectory", () => string.Empty, "The working directory.") { IsRequired = false, Arity = ArgumentArity.ExactlyOne };
        command.AddOption(workingDirectory);

        var executablePath = new Option<string>("--executablePath", description: "The executable path.") { IsRequired = true, Arity = ArgumentArity.ExactlyOne };
        command.AddOption(executablePath);

        var arguments = new Option<string>("--arguments", () => string.Empty, description: "arguments.") { IsRequired = false, Arity = ArgumentArity.ExactlyOne };
        command.AddOption(arguments);

        command.SetHandler(this.gatewayOperations.Watch, this.settingsStoreBinder, workingDirectory, executablePath, arguments, Bind.FromServiceProvider<IConsole>(), Bind.FromServiceProvider<CancellationToken>());

        return command;
    }
}
