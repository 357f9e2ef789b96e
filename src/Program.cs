/*
 * Builds the command-line entry point. A lazily filled list of gateways feeds a GatewayOperations
 * object, and that object goes with other helpers into a CommandFactory that produces the root
 * command. The root command is wrapped in a System.CommandLine parser with help, version,
 * exception-message and parse-error middleware, then invoked against a console. Which root command
 * is used depends on a pre-parse of the raw arguments, so the parser must be rebuilt for each
 * argument array.
 */
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.IO;
using System.CommandLine.Parsing;
using System.IO.Abstractions;
using System.Runtime.InteropServices;
using Keysight.Gateways.Android;
using Keysight.Gateways.Appium;
using Keysight.Gateways.CloudSut;
using Keysight.Gateways.Citrix;
using Keysight.Gateways.Demo;
using Keysight.Gateways.Rdp;
using Keysight.Gateways.Screenshot;
using Keysight.Gateways.SingleSystem;
using Keysight.Gateways.Tutorial;
using Keysight.Gateways.VncSut;
using Keysight.Gateways.iOS;
using Keysight.SauceLabs.Browsers;
using Keysight.SauceLabs.Devices;

namespace Keysight.Gateways;

public class Program
{
    private static IList<Gateway> gateways;

    public static IList<Gateway> Gateways
    {
        get
        {
            // The list is built on first access, and later calls return the same mutable instance.
            if (gateways is null)
            {
                gateways =
                [
                    new DemoGateway(),
                    new TutorialGateway(),
                    new SauceBrowserGateway(),
                    new SauceDeviceGateway(),
                    new AndroidGateway(),
                    new iOSGateway(),
                    new SauceEmulatorGateway(),
                    new RdpGateway(),
                    new AppiumGateway(),
                    new SingleSystemGateway(),
                    new VncSutGateway(),
                    new CloudSutGateway(),
                    new ScreenshotGateway()
                ];

                // Citrix is appended last and only on Windows version 6.1 or later. Elsewhere the
                // list holds the 13 gateways above.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    && OperatingSystem.IsWindowsVersionAtLeast(6, 1))
                {
                    gateways.Add(new CitrixGateway());
                }
            }

            return gateways;
        }
    }

    public static Task<int> Main(string[] args)
    {
        return Run(args, new SystemConsole());
    }

    /// <summary>
    /// Main passes the system console here, and any other IConsole can be supplied instead.
    /// </summary>
    public static Task<int> Run(string[] args, IConsole console)
    {
        var parser = CreateParser(args);
        return parser.InvokeAsync(args, console);
    }

    public static Parser CreateParser(string[] args)
    {
        // This and the next line create separate GatewayEnvironmentVariables instances, one for
        // the operations and one for the factory.
        var operations = new GatewayOperations(Gateways, new GatewayEnvironmentVariables(), null);
        var environmentVariables = new GatewayEnvironmentVariables();

        var rootCommand = GetRootCommand(new CommandFactory(operations, environmentVariables, new iOSDeviceCommands(),
            new SauceLabsStorageCommands(), new FileSystem(), new SauceLabsCommands()), args);

        return new CommandLineBuilder(rootCommand)
            .UseHelp()
            .UseVersionOption(ThisAssembly.NuGetPackageVersion)
            .PrintExceptionMessages()
            .UseParseErrorReporting()
            .Build();
    }

    private static Command GetRootCommand(CommandFactory factory, string[] args)
    {
        // This parser has no commands or options of its own, so its tokens carry the raw argument
        // text. If any argument equals an alias of the factory's UseEnvironmentVariables option
        // exactly, EnvRootCommand is chosen; otherwise CliRootCommand is.
        var parseResult = new Parser().Parse(args);

        var useEnvironmentAliases = factory.UseEnvironmentVariables.Aliases;

        return parseResult.Tokens.Any(t => useEnvironmentAliases.Any(a => a == t.Value))
            ? factory.EnvRootCommand()
            : factory.CliRootCommand();
    }
}
