using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Builder;
using System.CommandLine.IO;
using System.CommandLine.Invocation;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

namespace Keysight.Gateways
{
    /// <summary>
    /// Extension methods for adding version information to <see cref="CommandLineBuilder"/>.
    /// </summary>
    /// <remarks>
    /// https://learn.microsoft.com/en-us/dotnet/standard/commandline/customization.
    /// </remarks>
    public static class CommandLineBuilderExtensions
    {
        /// <summary>
        /// The options are detected by scanning raw parse tokens, so these aliases must match
        /// exactly what the user types; a token such as "--verbose=true" or a differently cased
        /// spelling is not recognized.
        /// </summary>
        private static readonly string[] VerboseAliases = new[] { "--verbose" };
        private static readonly string[] MachineReadableOutputAliases = new[] { "--machineReadable" };
        /// <summary>
        /// Runs 200 steps before the configuration stage, so "--version" prints and returns before
        /// any configuration middleware does work that might fail.
        /// </summary>
        private const MiddlewareOrder VersionOrder = MiddlewareOrder.Configuration - 200;

        /// <summary>
        /// Adds a middleware to the Command that prints out exception messages to
        /// the console.
        /// </summary>
        /// <param name="builder">
        /// The command line builder.
        /// </param>
        /// <returns>
        /// The command line builder enhanced with the middleware.
        /// </returns>
        /// <remarks>
        /// When the app is run in machine readable mode (--machineReadable is specified),
        /// the exception is printed in JSON format. Otherwise, either the full stack trace
        /// (--verbose) or the exception message (default) is printed.
        /// </remarks>
        public static CommandLineBuilder PrintExceptionMessages(this CommandLineBuilder builder)
        {
            // The PrintExceptionMessages middleware runs at the exception handler stage, so
            // that it wraps all other middleware.
            return builder.AddMiddleware(
                async (context, next) =>
                    {
                        // Wrapping the call to the rest of the pipeline here lets exceptions from
                        // any later middleware or command handler be caught in one place.
                        try
                        {
                            await next(context).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            // The red color is set on the process console rather than on
                            // context.Console, so it affects only a real terminal and not a
                            // redirected test console.
                            Console.ForegroundColor = ConsoleColor.Red;
                            bool verbose = context.ParseResult.Tokens.Any(t => VerboseAliases.Any(a => a == t.Value));
                            // Machine-readable output takes precedence over verbose; when both
                            // flags are given, only the JSON message is written and the stack
                            // trace is dropped.
                            if (context.ParseResult.Tokens.Any(t => MachineReadableOutputAliases.Any(a => a == t.Value)))
                            {
                                JsonSerializerOptions options = new JsonSerializerOptions { Encoder = new ConsoleEncoder() };
                                string serializedException = JsonSerializer.Serialize(new EpgwProgressMessage { Message = ex.Message, Status = EpgwConnectStatus.Error }, options);
                                context.Console.Error.WriteLine(serializedException);
                            }
                            else if (verbose)
                            {
                                context.Console.Error.WriteLine(ex.ToString());
                            }
                            else
                            {
                                context.Console.Error.WriteLine(ex.Message);
                            }

                            // The color must be reset before leaving, otherwise later shell output
                            // would stay red.
                            Console.ResetColor();
                            // A non-zero exit code tells calling scripts that the command failed,
                            // even though the exception has been swallowed here.
                            context.ExitCode = -1;
                        }
                    },
                MiddlewareOrder.ExceptionHandler);
        }

        /// <summary>
        /// Add the '--version' option to a <see cref="CommandLineBuilder"/>.
        /// </summary>
        /// <param name="builder">
        /// The builder to add the option to.
        /// </param>
        /// <param name="version">
        /// The version number to display.
        /// </param>
        /// <returns>
        /// The <paramref name="builder"/> with the option added.
        /// </returns>
        /// <seealso href="https://learn.microsoft.com/en-us/dotnet/standard/commandline/how-to-customize-parsing-and-invocation"/>
        /// <seealso href="https://github.com/dotnet/command-line-api/blob/main/src/System.CommandLine.Hosting/CommandLineBuilderExtensions.cs"/>
        public static CommandLineBuilder UseVersionOption(this CommandLineBuilder builder, string version = ThisAssembly.NuGetPackageVersion)
        {
            _ = builder ?? throw new ArgumentNullException(nameof(builder));
            // If a "--version" option is already registered, the builder is returned unchanged so
            // that a second option and a second middleware are never added.
            if (builder.Command.Options.Any(o => o.HasAlias("--version")))
            {
                return builder;
            }

            Option<bool> versionOption = new Option<bool>("--version", "Show version information");
            builder.Command.AddOption(versionOption);

            return builder.AddMiddleware(
                async (context, next) =>
                    {
                        // Any occurrence of the option short-circuits the pipeline; the command
                        // handler never runs when "--version" is given.
                        if (context.ParseResult.FindResultFor(versionOption) != null)
                        {
                            context.Console.Out.WriteLine(version);
                        }
                        else
                        {
                            await next(context);
                        }
                    },
                VersionOrder); // Use custom order as version should execute before configuration middleware
        }
    }
}
