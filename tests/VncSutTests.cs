/*
 * Runs the gateway command-line tool against a real Xvnc server that each test instance starts
 * under a temporary HOME. The constructor makes the password file with vncpasswd, starts Xvnc on a
 * free port, waits for its display number and paints the root window. Every helper process goes
 * through Start, which records it so that Dispose can kill each process tree before restoring the
 * environment and deleting the folder. Tests first register connections with "add" into the
 * temporary settings file, then run "vnc" or "test" and check the screen, the pointer position,
 * the results file or the error text.
 */
using System.Diagnostics;
using System.Xml.Linq;
using Xunit;

namespace Keysight.Gateways.Tests;

/// <summary>
/// The vnc and cloud-sut gateways against Debian's Xvnc (password "secret12", a solid #20C040 background), the
/// latter through the dai stand-in (client "epgw", secret "s3cret"). HOME is a temporary folder.
/// </summary>
[Collection("Environment")]
public sealed class VncSutTests : IDisposable
{
    private readonly TempFolder temp = new();
    private readonly EnvironmentScope environment = new();
    private readonly List<Process> processes = [];
    private readonly int sutPort = Cli.FreePort();
    private readonly string display;

    public VncSutTests()
    {
        // This is set before the first Start because each ProcessStartInfo copies the current
        // environment, so every helper process sees the temporary folder as HOME.
        this.environment.Set("HOME", this.temp.Home);
        // With -f, vncpasswd reads the password from stdin and writes the encoded file to stdout,
        // and closing stdin ends its input.
        var vncpasswd = this.Start("vncpasswd", "-f");
        vncpasswd.StandardInput.Write("secret12\n");
        vncpasswd.StandardInput.Close();
        using (var file = File.Create(this.temp.Path("passwd")))
        {
            // The output is binary, so it is copied through BaseStream rather than read as text.
            vncpasswd.StandardOutput.BaseStream.CopyTo(file);
        }

        // -displayfd 1: Xvnc takes a free display and writes its number once it accepts connections.
        var xvnc = this.Start("Xvnc", "-displayfd", "1", "-rfbport", $"{this.sutPort}", "-rfbauth", this.temp.Path("passwd"), "-SecurityTypes", "VncAuth", "-localhost", "-geometry", "64x48", "-depth", "24");
        // ReadLine blocks until Xvnc reports its display, so xsetroot and the tests run only once
        // the server accepts connections.
        this.display = ":" + xvnc.StandardOutput.ReadLine();
        // The test waits for xsetroot to exit so the background is painted before any test reads
        // the first pixel.
        this.Start("xsetroot", "-display", this.display, "-solid", "#20C040").WaitForExit();
    }

    public void Dispose()
    {
        foreach (var process in this.processes)
        {
            // A process that has already exited, such as vncpasswd, is only disposed, while a
            // running one has its whole tree killed and awaited.
            if (!process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit();
            }

            process.Dispose();
        }

        this.environment.Dispose();
        this.temp.Dispose();
    }

    [Fact]
    public async Task VncServesTheSutScreenAndPassesThePointerOn()
    {
        await this.Add("vnc", "--name", "sut", "--address", $"127.0.0.1:{this.sutPort}", "--password", "secret12");
        var port = Cli.FreePort();

        // The run is not awaited, because with --singleConnection it serves until the client below
        // disconnects.
        var run = Cli.Run("vnc", "sut", "--vncPort", $"{port}", "--singleConnection", "--settings", this.temp.Settings);
        using (var client = await Cli.ConnectVnc(port))
        {
            Assert.Equal((64, 48), (client.Width, client.Height));
            // The first three bytes are the RGB of the top-left pixel, which xsetroot painted.
            Assert.Equal([0x20, 0xC0, 0x40], client.Rgb[..3]);
            client.SendPointer(37, 21, 0);
            var location = string.Empty;
            // The pointer event reaches the X server asynchronously, so xdotool is polled up to 50
            // times at 100 ms, about 5 seconds, until it reports the new position.
            for (var i = 0; i < 50 && !location.StartsWith("x:37 y:21 ", StringComparison.Ordinal); i++)
            {
                await Task.Delay(100);
                var xdotool = this.Start("xdotool", "getmouselocation");
                location = await xdotool.StandardOutput.ReadToEndAsync();
            }

            Assert.StartsWith("x:37 y:21 ", location);
        }

        Assert.Equal(0, (await run.WaitAsync(TimeSpan.FromSeconds(20))).Code);
    }

    [Fact]
    public async Task CloudSutTestGetsTheSutFromTheDaiServer()
    {
        var dai = await this.AddCloudSut("s3cret");
        var results = this.temp.Path("results.xml");

        // Port 0 keeps the test from needing a free port of its own.
        var (code, _, error) = await Cli.Run("test", "cloud", "-r", results, "--vncPort", "0", "--settings", this.temp.Settings);

        Assert.True(code == 0, error);
        Assert.Equal("passed", XDocument.Load(results).Descendants("testcase").Single().Attribute("status")!.Value);
        // The dai process is killed first so ReadToEndAsync can reach the end of its output, whose
        // log shows the SUT request succeeded.
        dai.Kill(true);
        Assert.Contains("POST /api/v1/sut -> 200", await dai.StandardOutput.ReadToEndAsync());
    }

    /// <summary>
    /// A refused VNC password or client secret fails the start with the server's answer.
    /// </summary>
    [Theory]
    [InlineData("vnc", "The VNC server refused the password: ")]
    [InlineData("cloud", "The authority refused the client credentials: Invalid client credentials")]
    public async Task RefusedCredentialsFailTheStart(string name, string message)
    {
        // Both connections are registered with wrong credentials in every case, and the theory
        // picks one of them by name.
        await this.Add("vnc", "--name", "vnc", "--address", $"127.0.0.1:{this.sutPort}", "--password", "wrong");
        await this.AddCloudSut("wrong");

        var (code, output, error) = await Cli.Run("test", name, "--vncPort", "0", "--settings", this.temp.Settings);

        Assert.NotEqual(0, code);
        Assert.Contains(message, output + error);
    }

    /// <summary>
    /// Starts the dai stand-in, handing out this SUT, and adds the cloud-sut connection "cloud" with <paramref name="secret"/>.
    /// </summary>
    private async Task<Process> AddCloudSut(string secret)
    {
        var standIns = typeof(StandIns.DaiStandIn).Assembly.Location;
        // The dai process always expects the secret "s3cret" and hands out this Xvnc with its
        // correct password, so only the secret passed to "add" decides whether the authority
        // accepts the client.
        var dai = this.Start("dotnet", standIns, "dai", "--port", "0", "--clientId", "epgw", "--clientSecret", "s3cret", "--address", $"127.0.0.1:{this.sutPort}", "--password", "secret12");
        // The first line ends with the server's URL, which serves as both the authority and the
        // dai address.
        var url = (await dai.StandardOutput.ReadLineAsync())!.Split(' ')[^1];
        await this.Add("cloud-sut", "--name", "cloud", "--authority", url, "--dai", url, "--clientId", "epgw", "--clientSecret", secret);
        return dai;
    }

    private async Task Add(params string[] args) =>
        Assert.Equal(0, (await Cli.Run(["add", .. args, "--settings", this.temp.Settings])).Code);

    private Process Start(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file, args) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["DISPLAY"] = this.display;
        var process = Process.Start(info)!;
        // Stderr is drained by an empty handler so that a child never blocks on a full error pipe.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        this.processes.Add(process);
        return process;
    }
}
