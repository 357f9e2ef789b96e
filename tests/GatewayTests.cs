/*
 * Exercises the gateway commands against a "screenshot" connection that serves a PNG image. Most
 * tests register it with "add" and then run the program through Cli.Run. The Connect and RunScript
 * tests instead call GatewayOperations in the same process, so a cancellation token can end them.
 * JUnit results are read back as XML, and their property elements carry the automation id and the
 * gateway name. HOME and PATH are changed through an EnvironmentScope that Dispose disposes; the
 * "Environment" collection keeps these tests from running in parallel with the other classes that
 * change process variables.
 */
using System.Xml.Linq;
using Xunit;

namespace Keysight.Gateways.Tests;

/// <summary>
/// Starts gateways: vnc, connect, test (also with --env) and runscript. HOME is a temporary folder.
/// </summary>
[Collection("Environment")]
public sealed class GatewayTests : IDisposable
{
    private readonly TempFolder temp = new();
    private readonly EnvironmentScope environment = new();

    public GatewayTests()
    {
        this.environment.Set("HOME", this.temp.Home);
    }

    public void Dispose()
    {
        this.environment.Dispose();
        this.temp.Dispose();
    }

    [Fact]
    public async Task VncServesTheScreenUntilTheFirstSessionEnds()
    {
        await this.AddShot(this.temp.RedPng());
        var port = Cli.FreePort();

        var run = Cli.Run("vnc", "shot", "--vncPort", $"{port}", "--singleConnection", "--settings", this.temp.Settings);
        using (var client = await Cli.ConnectVnc(port))
        {
            // The VNC name is the connection name, and the size is the 4x4 size of the PNG that
            // RedPng writes.
            Assert.Equal(("shot", 4, 4), (client.Name, client.Width, client.Height));
            // The first three bytes are the red, green and blue values of the top-left pixel,
            // which must be exactly red here.
            Assert.Equal([255, 0, 0], client.Rgb[..3]);
        }

        Assert.Equal(0, (await run.WaitAsync(TimeSpan.FromSeconds(20))).Code);
    }

    [Fact]
    public async Task ConnectServesTheScreenOnThePortFromTheEnvironment()
    {
        await this.AddShot(this.temp.RedPng());
        var port = Cli.FreePort();
        // The 30 s limit stops Connect even when the test fails before it reaches stop.Cancel().
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The port reaches Connect only through these variables; no --vncPort option is involved.
        var variables = new DictionaryVariables(new Dictionary<string, string> { ["EPGW_VNC_PORT"] = $"{port}" });

        // Connect runs in this process on a worker thread, so the test can end it through the
        // token.
        var run = Task.Run(() => new GatewayOperations(Program.Gateways, variables, null).Connect("shot", null, false, variables, this.temp.Store(), stop.Token));
        using (var client = await Cli.ConnectVnc(port))
        {
            Assert.Equal("shot", client.Name);
        }

        stop.Cancel();
        // Cancelling is the normal way to end Connect, and it must then return 0.
        Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(20)));
    }

    /// <summary>
    /// "test" writes a JUnit file: passed with the automation id, or failed (and a non-zero exit code) without.
    /// </summary>
    [Theory]
    [InlineData(true, "A-1", 0, "passed")]
    [InlineData(false, null, -1, "failed")]
    public async Task TestWritesTheResult(bool imageExists, string? automationId, int exitCode, string status)
    {
        // Without the image file the run still writes a results file, but with status "failed" and
        // exit code -1.
        await this.AddShot(imageExists ? this.temp.RedPng() : this.temp.Path("missing.png"));
        var results = this.temp.Path("results.xml");
        // With no id the option is left out completely, and Property then returns null for
        // AutomationID.
        string[] automationIdOption = automationId is null ? [] : ["--automationId", automationId];

        var (code, _, _) = await Cli.Run(["test", "shot", "-r", results, "--vncPort", "0", "--settings", this.temp.Settings, .. automationIdOption]);

        Assert.Equal(exitCode, code);
        var document = XDocument.Load(results);
        Assert.Equal(status, document.Descendants("testcase").Single().Attribute("status")!.Value);
        Assert.Equal(automationId, Property(document, "AutomationID"));
        Assert.Equal("screenshot", Property(document, "EPGateway"));
    }

    [Fact]
    public async Task TestReadsTheConnectionFromTheEnvironment()
    {
        // The whole connection comes from these variables; the run below passes --env but no
        // --settings, so no stored connection is used.
        this.environment
            .Set("EPGW_GATEWAY_NAME", "screenshot")
            .Set("EPGW_CONNECTION_NAME", "envshot")
            .Set("EPGW_SCREENSHOT_PATH", this.temp.RedPng())
            .Set("EPGW_JPEG_PARAMETERS", "{\"Subsampling\":\"Chrominance444\"}");
        var results = this.temp.Path("results.xml");

        var (code, _, error) = await Cli.Run("test", "--env", "-r", results, "--vncPort", "0", "--log", this.temp.Path("Logs"));

        Assert.True(code == 0, error);
        Assert.Equal("passed", XDocument.Load(results).Descendants("testcase").Single().Attribute("status")!.Value);
    }

    /// <summary>
    /// "runscript" runs the stand-in runscript (stubs/bin) against the gateway and copies its results,
    /// adding the automation id when one is given; a missing script fails before runscript starts.
    /// </summary>
    [Theory]
    [InlineData(true, "A-2", 0)]
    [InlineData(true, null, 0)]
    [InlineData(false, null, -1)]
    public async Task RunScriptRunsTheScriptAndWritesTheResults(bool scriptExists, string? automationId, int exitCode)
    {
        this.environment.Set("PATH", $"{Path.GetDirectoryName(Cli.Stub("runscript"))}{Path.PathSeparator}{Environment.GetEnvironmentVariable("PATH")}");
        await this.AddShot(this.temp.RedPng());
        var script = this.temp.Path(Path.Combine("suite", "Tests", "a.script"));
        if (scriptExists)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(script)!);
            File.WriteAllText(script, "Log \"hello\"\n");
        }

        var results = this.temp.Path("results.xml");
        string[] automationIdOption = automationId is null ? [] : ["--automationId", automationId];

        // When the script file does not exist, the command fails with -1 and leaves no results
        // file behind.
        var (code, _, _) = await Cli.Run(["runscript", "shot", script, "-r", results, "--settings", this.temp.Settings, .. automationIdOption]);

        Assert.Equal(exitCode, code);
        Assert.Equal(scriptExists, File.Exists(results));
        if (scriptExists)
        {
            var document = XDocument.Load(results);
            Assert.Equal(automationId, Property(document, "AutomationID"));
            Assert.Equal("screenshot", Property(document, "EPGateway"));
            Assert.Contains("Log \"hello\"", document.Descendants("system-out").Single().Value);
            // Results are expected in suite/Results/a, next to the Tests folder and named after
            // the script without its extension.
            Assert.True(Directory.Exists(this.temp.Path(Path.Combine("suite", "Results", "a"))));
        }
    }

    /// <summary>
    /// Cancelling a "runscript" run kills the runscript, so the run ends at once.
    /// </summary>
    [Fact]
    public async Task CancelledRunScriptKillsTheRunscript()
    {
        var runscript = this.temp.Path("runscript");
        // exec replaces the shell with sleep, so killing the process that was started stops the
        // sleep itself; the "started" file tells the test that the script has begun.
        File.WriteAllText(runscript, $"#!/bin/sh\ntouch '{this.temp.Path("started")}'\nexec sleep 60\n");
        File.SetUnixFileMode(runscript, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // The temporary root goes first on PATH, so this script is found as "runscript" in place
        // of any other one.
        this.environment.Set("PATH", $"{this.temp.Root}{Path.PathSeparator}{Environment.GetEnvironmentVariable("PATH")}");
        await this.AddShot(this.temp.RedPng());
        var script = this.temp.Path(Path.Combine("suite", "Tests", "a.script"));
        Directory.CreateDirectory(Path.GetDirectoryName(script)!);
        File.WriteAllText(script, "Log \"hello\"\n");
        using var cancel = new CancellationTokenSource();

        var run = new GatewayOperations(Program.Gateways, new GatewayEnvironmentVariables(), null)
            .RunScript("shot", null, null, new ScriptRunnerOptions { Script = script }, new GatewayEnvironmentVariables(), this.temp.Store(), cancel.Token);
        // The loop polls every 100 ms; the assertion fails if 15 s pass or if the run finishes
        // before the script has even started.
        for (var deadline = DateTime.UtcNow.AddSeconds(15); !File.Exists(this.temp.Path("started")); await Task.Delay(100))
        {
            Assert.True(DateTime.UtcNow < deadline && !run.IsCompleted, "runscript did not start.");
        }

        cancel.Cancel();
        // The run must end with a cancellation exception within 15 s, far less than the script's
        // 60 s sleep, which shows that the process was killed.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run.WaitAsync(TimeSpan.FromSeconds(15)));
    }

    private static string? Property(XDocument document, string name) =>
        document.Descendants("property").SingleOrDefault(p => (string?)p.Attribute("name") == name)?.Attribute("value")?.Value;

    private async Task AddShot(string imagePath) =>
        Assert.Equal(0, (await Cli.Run("add", "screenshot", "--name", "shot", "--imagePath", imagePath, "--settings", this.temp.Settings)).Code);
}
