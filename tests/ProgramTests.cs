using System.CommandLine.IO;
using Xunit;

namespace Keysight.Gateways.Tests;

/// <summary>
/// Runs the program from its own start.
/// </summary>
public class ProgramTests
{
    [Fact]
    public async Task VersionPrintsTheProgramVersion()
    {
        var console = new TestConsole();

        var exitCode = await Program.Run(["--version"], console);

        Assert.Equal(0, exitCode);
        Assert.Equal("25.3.2-0046", console.Out.ToString()!.Trim());
    }
}
