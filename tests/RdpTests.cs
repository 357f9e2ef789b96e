/*
 * Runs the rdp and single-system gateways against real FreeRDP shadow servers, tests the
 * keysym-to-scancode table, and checks smartcard reader handling against a virtual PC/SC reader.
 * ShadowServers and Pcscd are xUnit class fixtures, so each is created once for the test class
 * that uses it and disposed after its last test. ShadowServers starts Xvfb, paints it a known
 * colour, and then starts the two shadow servers on that display; the tests expect that colour in
 * the first VNC pixel. Pcscd starts pcscd only when listing readers throws.
 */
using System.Diagnostics;
using Keysight.Gateways.Rdp;
using Xunit;

namespace Keysight.Gateways.Tests;

/// <summary>
/// Xvfb with a solid background and two FreeRDP shadow servers on it: one without authentication, one with NLA
/// against a SAM file (user "u", password "secret"). Each process is killed at the end.
/// </summary>
public sealed class ShadowServers : IDisposable
{
    /// <summary>
    /// Every process started through Start is added here so that Dispose can kill it.
    /// </summary>
    private readonly List<Process> processes = [];
    private readonly TempFolder temp = new();

    public ShadowServers()
    {
        try
        {
            // When a start fails, the fixture never reaches xUnit, so the catch disposes it here
            // to kill the processes started so far, and then rethrows.
            this.StartAll();
        }
        catch
        {
            this.Dispose();
            throw;
        }
    }

    public string Display { get; private set; } = string.Empty;

    public int OpenPort { get; private set; }

    public int NlaPort { get; private set; }

    public void Dispose()
    {
        foreach (var process in this.processes)
        {
            process.Kill();
            process.WaitForExit();
        }

        this.temp.Dispose();
    }

    private void StartAll()
    {
        var displayFile = this.temp.Path("display");
        // Xvfb writes its display number to file descriptor 3, which the shell sends to
        // displayFile; exec makes the started process Xvfb itself, so Kill reaches it.
        this.Start($"exec Xvfb -displayfd 3 -screen 0 640x480x24 -nolisten tcp -noreset 3>{displayFile}", null);
        // The display number is complete only once a newline follows it; the loop waits for that
        // at most 100 × 100 ms = 10 s and then reads the file anyway.
        for (var i = 0; i < 100 && !(File.Exists(displayFile) && File.ReadAllText(displayFile).Contains('\n')); i++)
        {
            Thread.Sleep(100);
        }

        this.Display = $":{File.ReadAllText(displayFile).Trim()}";
        // The background colour set here is what AssertServesTheScreen expects, as 0x33, 0x66,
        // 0xcc.
        Process.Start(new ProcessStartInfo("xsetroot", "-solid #3366cc") { Environment = { ["DISPLAY"] = this.Display } })!.WaitForExit();

        // The NT hash of "secret", as winpr-hash prints it.
        File.WriteAllText(this.temp.Path("sam"), "u:::878d8014606cda29677a44efa1353fc7:::\n");
        // The first server takes connections without authentication, so any user name and password
        // get through.
        this.OpenPort = this.StartShadow("-auth");
        // The second one requires NLA against the SAM file, so only "u" with "secret" is accepted.
        this.NlaPort = this.StartShadow($"/sec:nla /sam-file:{this.temp.Path("sam")}");
    }

    private int StartShadow(string arguments)
    {
        var port = Cli.FreePort();
        this.Start($"exec freerdp-shadow-cli /port:{port} /bind-address:127.0.0.1 {arguments} >{this.temp.Path($"shadow-{port}.log")} 2>&1", this.Display);
        // The constructor is synchronous, so this blocks until the server accepts connections on
        // the port.
        Cli.WaitForPort(port).GetAwaiter().GetResult();
        return port;
    }

    private void Start(string command, string? display)
    {
        // Commands go through sh -c so that the redirections and exec in them work.
        var start = new ProcessStartInfo("sh") { ArgumentList = { "-c", command } };
        if (display is not null)
        {
            start.Environment["DISPLAY"] = display;
        }

        this.processes.Add(Process.Start(start)!);
    }
}

/// <summary>
/// The rdp and single-system gateways through FreeRDP 2 against the shadow servers.
/// </summary>
[Collection("Environment")]
public sealed class RdpTests : IClassFixture<ShadowServers>, IDisposable
{
    private readonly ShadowServers servers;
    private readonly TempFolder temp = new();
    private readonly EnvironmentScope environment = new();

    /// <summary>
    /// The servers are the class fixture, shared by all tests of the class; only the temporary HOME
    /// is new for each test.
    /// </summary>
    public RdpTests(ShadowServers servers)
    {
        this.servers = servers;
        this.environment.Set("HOME", this.temp.Home);
    }

    public void Dispose()
    {
        this.environment.Dispose();
        this.temp.Dispose();
    }

    /// <summary>
    /// FreeRDP 2 serves rdpVersion 3 connections as well.
    /// </summary>
    [Theory]
    [InlineData("2")]
    [InlineData("3")]
    public async Task RdpServesTheRemoteScreen(string version)
    {
        // The same FreeRDP 2 server is used for both rdpVersion values; the open server accepts
        // the credentials u/p without checking them.
        await this.Add("add", "rdp", "--name", "r", "--serverHostname", "127.0.0.1", "--serverPort", $"{this.servers.OpenPort}", "--username", "u", "--password", "p", "--domain", "d", "--resolution", "640x480", "--rdpVersion", version);

        await this.AssertServesTheScreen("r");
    }

    [Fact]
    public async Task SingleSystemReachesThePortFromTheSetting()
    {
        // The port comes from this variable, not from an option of "add".
        this.environment.Set("EPGW_SINGLE_SYSTEM_PORT", $"{this.servers.NlaPort}");
        await this.Add("add", "single-system", "--name", "s", "--username", "u", "--password", "secret", "--scale", "100");

        await this.AssertServesTheScreen("s");
    }

    /// <summary>
    /// A start fails with a reason: the server refuses the password.
    /// </summary>
    [Theory]
    [InlineData("2", "wrong", "FreeRDP could not connect to 127.0.0.1")]
    public async Task StartFailsWithTheReason(string version, string password, string message)
    {
        // Only the NLA server checks the password, so "wrong" is refused there.
        await this.Add("add", "rdp", "--name", "r", "--serverHostname", "127.0.0.1", "--serverPort", $"{this.servers.NlaPort}", "--username", "u", "--password", password, "--domain", "d", "--rdpVersion", version);

        var (code, output, error) = await Cli.Run("test", "r", "--vncPort", "0", "--settings", this.temp.Settings);

        Assert.NotEqual(0, code);
        Assert.Contains(message, output + error);
    }

    private async Task Add(params string[] args) =>
        Assert.Equal(0, (await Cli.Run([.. args, "--settings", this.temp.Settings])).Code);

    private async Task AssertServesTheScreen(string name)
    {
        var port = Cli.FreePort();
        var run = Cli.Run("vnc", name, "--vncPort", $"{port}", "--singleConnection", "--settings", this.temp.Settings);
        using (var client = await Cli.ConnectVnc(port))
        {
            // The VNC picture has the 640x480 size of the Xvfb screen.
            Assert.Equal((640, 480), (client.Width, client.Height));
            Assert.Equal([0x33, 0x66, 0xcc], client.Rgb[..3]);
        }

        Assert.Equal(0, (await run.WaitAsync(TimeSpan.FromSeconds(20))).Code);
    }
}

/// <summary>
/// The keysym-to-scancode mapping of the RDP connection.
/// </summary>
public class RdpKeyTests
{
    [Theory]
    [InlineData(0x61u, 0x1Eu)] // a
    [InlineData(0x41u, 0x1Eu)] // A
    [InlineData(0x21u, 0x02u)] // !
    [InlineData(0x2Fu, 0x35u)] // slash
    [InlineData(0x20u, 0x39u)] // space
    [InlineData(0xff0du, 0x1Cu)] // Return
    [InlineData(0xff51u, 0x14Bu)] // Left, extended
    [InlineData(0xffc9u, 0x58u)] // F12
    [InlineData(0xffe4u, 0x11Du)] // Control_R, extended
    [InlineData(0x20acu, 0u)] // EuroSign: no key on a US keyboard
    public void KeySymsMapToScancodes(uint keySym, uint scancode)
    {
        // Lower and upper case of one letter give the same scancode; extended keys carry 0x100 on
        // top of the base code (Left 0x14B, Control_R 0x11D), and a keysym with no key gives 0.
        Assert.Equal(scancode, RdpVncConnection.ToScancode(keySym));
    }
}

/// <summary>
/// pcscd with the vsmartcard-vpcd virtual reader; started (and killed at the end) only when PC/SC does not answer.
/// </summary>
public sealed class Pcscd : IDisposable
{
    private readonly Process? process;

    public Pcscd()
    {
        // Up to 100 attempts, 100 ms apart.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                // When the virtual reader is already listed, nothing is started and Dispose has
                // nothing to kill.
                if (SmartcardReaders.List().Any(r => r.StartsWith("Virtual PCD")))
                {
                    return;
                }
            }
            catch (InvalidOperationException) when (i < 99)
            {
                if (this.process is null)
                {
                    // Standard output is redirected and then read asynchronously, so pcscd does
                    // not stall on a full pipe.
                    this.process = Process.Start(new ProcessStartInfo("pcscd", "--foreground") { RedirectStandardOutput = true });
                    this.process?.BeginOutputReadLine();
                }
            }

            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        // Kill and WaitForExit act only on a pcscd that this fixture started.
        this.process?.Kill();
        this.process?.WaitForExit();
    }
}

/// <summary>
/// rdp list-readers and the reader check of a smartcard connection, against the virtual reader.
/// </summary>
[Collection("Environment")]
public sealed class SmartcardTests : IClassFixture<Pcscd>, IDisposable
{
    private readonly TempFolder temp = new();
    private readonly EnvironmentScope environment = new();

    public SmartcardTests(Pcscd pcscd)
    {
        this.environment.Set("HOME", this.temp.Home);
    }

    public void Dispose()
    {
        this.environment.Dispose();
        this.temp.Dispose();
    }

    [Fact]
    public async Task ListReadersNamesTheVirtualReader()
    {
        var (code, output, _) = await Cli.Run("rdp", "list-readers", "--style", "Yaml");

        Assert.Equal(0, code);
        Assert.Contains("- Virtual PCD 00 00", output);
    }

    [Fact]
    public async Task AnUnknownReaderFailsTheStart()
    {
        // "add" does not check the reader name; the unknown reader only fails the later start.
        Assert.Equal(0, (await Cli.Run("add", "rdp", "smartcard", "--name", "sc", "--serverHostname", "127.0.0.1", "--username", "u", "--pin", "1234", "--readerName", "No Such Reader", "--settings", this.temp.Settings)).Code);

        var (code, output, error) = await Cli.Run("test", "sc", "--vncPort", "0", "--settings", this.temp.Settings);

        Assert.NotEqual(0, code);
        // The message names the reader that was asked for and lists the readers PC/SC reports.
        Assert.Contains("The smartcard reader 'No Such Reader' is not among the readers PC/SC lists: 'Virtual PCD 00 00'", output + error);
    }
}
