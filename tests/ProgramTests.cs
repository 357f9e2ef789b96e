/*
 * Calls Program.Run directly, or the command line through Cli.Run, and checks the exit codes and
 * printed output. Most tests work in a TempFolder of their own and pass its settings folder to
 * every command, so none of them shares a store. The error cases check both the message and that
 * the store still holds only the one connection added first.
 */
using System.CommandLine.IO;
using Xunit;

namespace Keysight.Gateways.Tests;

/// <summary>
/// Runs the program from its own start: version, connection management, hostId and watch.
/// </summary>
public class ProgramTests
{
    [Fact]
    public async Task VersionPrintsTheProgramVersion()
    {
        // TestConsole captures what the program prints, so the version can be read from
        // console.Out.
        var console = new TestConsole();

        var exitCode = await Program.Run(["--version"], console);

        Assert.Equal(0, exitCode);
        // Trim removes the line ending, and the rest must equal this version string exactly.
        Assert.Equal("25.3.2-0046", console.Out.ToString()!.Trim());
    }

    [Fact]
    public async Task AddListAndDeleteAConnection()
    {
        using var temp = new TempFolder();

        Assert.Equal(0, (await Cli.Run("add", "screenshot", "--name", "shot", "--imagePath", temp.RedPng(), "--settings", temp.Settings)).Code);
        Assert.True(File.Exists(Path.Combine(temp.Settings, "shot.json")));
        // "list" prints one line per connection: the name, a tab, then the gateway.
        Assert.Equal("shot\tscreenshot", (await Cli.Run("list", "--settings", temp.Settings)).Out.Trim());

        Assert.Equal(0, (await Cli.Run("delete", "shot", "--settings", temp.Settings)).Code);
        Assert.Equal(string.Empty, (await Cli.Run("list", "--settings", temp.Settings)).Out.Trim());
    }

    /// <summary>
    /// With a connection "shot" in the store, each command fails with its exit code and message.
    /// </summary>
    [Theory]
    [InlineData(-1, "A connection named 'shot' already exists.", "add", "screenshot", "--name", "shot", "--imagePath", "x.png")]
    [InlineData(-1, "'../x' is not a valid connection name.", "add", "screenshot", "--name", "../x", "--imagePath", "x.png")]
    [InlineData(-1, "The connection 'nope' does not exist.", "delete", "nope")]
    [InlineData(-1, "The connection 'nope' does not exist.", "vnc", "nope", "--vncPort", "0")]
    [InlineData(1, "The UDID 'nothex' is invalid.", "add", "ios", "--name", "phone", "--udid", "nothex")]
    public async Task CommandsReportErrors(int exitCode, string message, params string[] args)
    {
        // Every case starts with a connection named "shot", which the duplicate-name case needs.
        using var temp = new TempFolder();
        await Cli.Run("add", "screenshot", "--name", "shot", "--imagePath", temp.RedPng(), "--settings", temp.Settings);

        // --settings goes after the case's own arguments, so all commands work on the same
        // temporary store.
        var (code, _, error) = await Cli.Run([.. args, "--settings", temp.Settings]);

        Assert.Equal(exitCode, code);
        Assert.Contains(message, error);
        // None of the failing commands may add or delete a connection.
        Assert.Equal(["shot"], temp.Store().ListConnections());
    }

    [Theory]
    [InlineData("Json", "\"MessageType\":\"Info\",\"Status\":\"Ready\",\"Value\":\"[0-9a-f]{8,}\"")]
    [InlineData("Yaml", "status: Ready\\s+value: [0-9a-f]{8,}")]
    public async Task HostIdPrintsTheMachineIdentifier(string style, string pattern)
    {
        using var temp = new TempFolder();

        var (code, output, _) = await Cli.Run("hostId", "--style", style, "--settings", temp.Settings);

        Assert.Equal(0, code);
        // Both styles report status Ready with a value of at least eight lowercase hex digits.
        Assert.Matches(pattern, output);
    }

    [Fact]
    public async Task WatchReturnsTheExitCodeOfTheChild()
    {
        using var temp = new TempFolder();

        // sh runs "exit 3", and "watch" must pass that exit code through as its own.
        var (code, output, _) = await Cli.Run("watch", "--executablePath", "/bin/sh", "--arguments", "-c \"exit 3\"", "--settings", temp.Settings);

        Assert.Equal(3, code);
        Assert.Contains("Watching process", output);
    }
}
