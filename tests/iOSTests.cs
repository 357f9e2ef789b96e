/*
 * Exercises the ios commands, "setup ios", start-tunnel and the vnc and test gateway runs against
 * an in-process device server that listens on a Unix socket and holds two devices. The constructor
 * points USBMUXD_SOCKET_ADDRESS at that socket and HOME at the temporary folder, and Dispose
 * undoes this in reverse order. Most tests go through Ios, which appends the temporary settings
 * file, or through Value, which requires exit code 0 and returns the "Value" property of the last
 * output line parsed as JSON. Assertions check the command output and the per-device state the
 * server records, such as developer mode, screen mirroring, the mounted image and SpringBoard
 * restarts.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Keysight.Gateways.iOS;
using StandIns;
using Xunit;

namespace Keysight.Gateways.Tests;

/// <summary>
/// The ios commands, "setup ios" and the ios gateway against the ios-device stand-in with two devices (USBMUXD_SOCKET_ADDRESS).
/// </summary>
[Collection("Environment")]
public sealed class iOSTests : IDisposable
{
    /// <summary>
    /// U1 is index 0 and U2 index 1 in devices.Devices, following the order given to the
    /// constructor, and the tests index the devices that way.
    /// </summary>
    private const string U1 = "00008030-0000000000000001", U2 = "00008030-0000000000000002";
    private readonly TempFolder temp = new();
    private readonly EnvironmentScope environment = new();
    private readonly iOSDeviceStandIn devices;

    public iOSTests()
    {
        // The socket file lies inside the temporary folder, so deleting the folder removes it as
        // well.
        this.devices = new iOSDeviceStandIn(this.temp.Path("mux.sock"), [(U1, "Ana", "17.4"), (U2, "Bo", "16.7")]);
        // The "UNIX:" prefix makes clients use the Unix socket, and Set returns the scope so calls
        // can chain.
        this.environment.Set("USBMUXD_SOCKET_ADDRESS", "UNIX:" + this.devices.Address).Set("HOME", this.temp.Home);
    }

    public void Dispose()
    {
        // The server is disposed before the folder that holds its socket is deleted.
        this.devices.Dispose();
        this.environment.Dispose();
        this.temp.Dispose();
    }

    [Fact]
    public async Task ListWritesEachDevice()
    {
        var value = await this.Value("list");

        // Devices are listed in the server's order with the properties Udid, Name and OsVersion.
        Assert.Equal($"[{{\"Udid\":\"{U1}\",\"Name\":\"Ana\",\"OsVersion\":\"17.4\"}},{{\"Udid\":\"{U2}\",\"Name\":\"Bo\",\"OsVersion\":\"16.7\"}}]", value.ToJsonString());
    }

    [Fact]
    public async Task InfoWritesTheLockdownValuesInTheChosenStyle()
    {
        var (code, output, _) = await this.Ios("info", "--udid", U2, "--style", "Yaml");

        Assert.Equal(0, code);
        Assert.Contains($"UniqueDeviceID: {U2}", output);
        Assert.Contains("ProductVersion: 16.7", output);
    }

    [Fact]
    public async Task InfoWithoutUdidFailsWhenSeveralDevicesAreConnected()
    {
        var (code, _, error) = await this.Ios("info");

        Assert.NotEqual(0, code);
        // With two devices and no --udid the command fails instead of picking one, and its message
        // lists both UDIDs.
        Assert.Contains($"2 iOS devices are connected ({U1}, {U2}); choose one by its UDID (--udid)", error);
    }

    [Fact]
    public async Task InstallUploadsThePackageAndReportsItsBundleId()
    {
        var (code, output, _) = await this.Ios("install", "--udid", U1, "--appFullPath", this.Ipa());

        Assert.Equal(0, code);
        // Progress lines come before the result, and the last line's Value is the bundle id read
        // from the Info.plist that Ipa writes.
        Assert.Contains("InstallingApplication", output);
        Assert.Equal("com.example.demo", (string?)Last(output)["Value"]);
    }

    [Fact]
    public async Task AppsListsTheApplicationsOfTheRequestedType()
    {
        // The device starts with no user applications, so after this install the User list holds
        // only the demo app, while the System list is the server's fixed set.
        await this.Ios("install", "--udid", U1, "--appFullPath", this.Ipa());

        var user = await this.Value("apps", "--udid", U1, "--list", "User");
        var system = await this.Value("apps", "--udid", U1, "--list", "System");

        Assert.Equal("[{\"BundleId\":\"com.example.demo\",\"Name\":\"Demo\",\"Version\":\"2.1\"}]", user.ToJsonString());
        Assert.Equal(["com.apple.mobilesafari", "com.apple.Preferences", "com.apple.mobileslideshow"], system.AsArray().Select(a => (string?)a!["BundleId"]));
    }

    [Fact]
    public async Task UninstallRemovesTheApplication()
    {
        await this.Ios("install", "--udid", U1, "--appFullPath", this.Ipa());

        var (code, _, _) = await this.Ios("uninstall", "--udid", U1, "--appId", "com.example.demo");

        Assert.Equal(0, code);
        Assert.Empty((await this.Value("apps", "--udid", U1, "--list", "User")).AsArray());
    }

    [Fact]
    public async Task UninstallOfAnApplicationTheDeviceDoesNotHaveFails()
    {
        // Nothing was installed here, so the uninstall has nothing to remove.
        var (code, _, error) = await this.Ios("uninstall", "--udid", U1, "--appId", "com.example.missing");

        Assert.NotEqual(0, code);
        Assert.Contains($"The application 'com.example.missing' is not installed on the device {U1}.", error);
    }

    [Fact]
    public async Task DeveloperModeReportsTheServiceAnswer()
    {
        var value = await this.Value("developerMode", "--udid", U2, "--mode", "1");

        Assert.True((bool)value["success"]!);
        // Mode 1 switches developer mode on for U2 only, and U1 stays off.
        Assert.Equal([false, true], this.devices.Devices.Select(d => d.DeveloperMode));
    }

    [Fact]
    public async Task SetupSwitchesTheDeviceToScreenMirroring()
    {
        var (code, _, _) = await Cli.Run("setup", "ios", "--udid", U2, "--settings", this.temp.Settings);

        Assert.Equal(0, code);
        Assert.Equal([false, true], this.devices.Devices.Select(d => d.ScreenMirroring));
    }

    /// <summary>
    /// start-tunnel runs until cancelled, so it is called as its handler is; it prints its endpoints on stdout.
    /// </summary>
    [Fact]
    public async Task StartTunnelRelaysALocalEndpointToLockdown()
    {
        // The tunnel reads its connections from the store, so "i" must be added before it starts.
        await Cli.Run("add", "ios", "--name", "i", "--udid", U2, "--settings", this.temp.Settings);
        var output = new StringWriter();
        var console = Console.Out;
        // The handler is called in-process rather than through Cli.Run, so its stdout is captured
        // by swapping Console.Out, which the finally block restores even if the call throws.
        Console.SetOut(output);
        // The 30-second token bounds the tunnel if the test fails before it cancels.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        Task run;
        try
        {
            run = new iOSDeviceCommands().StartTunnel(this.temp.Store(), stop.Token);
            // The loop waits for a first complete line, or stops early if the tunnel ends.
            while (!output.ToString().Contains('\n') && !run.IsCompleted)
            {
                await Task.Delay(50);
            }
        }
        finally
        {
            Console.SetOut(console);
        }

        // The endpoint list is the line starting with "[{", and its first entry carries the local
        // Port, Connection and Udid.
        var tunnel = JsonNode.Parse(output.ToString().Split('\n').First(l => l.StartsWith("[{")))![0]!;
        using var client = new TcpClient("127.0.0.1", (int)tunnel["Port"]!);
        // A lockdown type query over the relayed port shows that the traffic reaches the device's
        // lockdown service.
        var type = await new AppleDevices.LockdownClient(client.GetStream()).QueryTypeAsync(stop.Token);
        // Cancelling and then awaiting stops the tunnel and surfaces any exception it raised.
        stop.Cancel();
        await run;

        Assert.Equal(("i", U2), ((string?)tunnel["Connection"], (string?)tunnel["Udid"]));
        Assert.Equal("com.apple.mobile.lockdown", type);
    }

    /// <summary>
    /// "vnc" mounts the missing developer disk image, from a folder or a repository URL, restarts SpringBoard as asked
    /// and serves the WebDriverAgent session.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task VncServesTheWebDriverAgentSession(bool fromUrl)
    {
        // The image and signature go under 17.4, which is U1's OS version.
        Directory.CreateDirectory(this.temp.Path("ddi/17.4"));
        File.WriteAllBytes(this.temp.Path("ddi/17.4/DeveloperDiskImage.dmg"), new byte[64]);
        File.WriteAllBytes(this.temp.Path("ddi/17.4/DeveloperDiskImage.dmg.signature"), new byte[8]);
        using var repository = new HttpListener();
        // With fromUrl, ServeFiles publishes the same temporary folder over HTTP, so the URL's
        // /ddi path maps to the ddi folder.
        var location = fromUrl ? $"http://127.0.0.1:{Cli.FreePort()}/ddi" : this.temp.Path("ddi");
        if (fromUrl)
        {
            // HttpListener prefixes must end with "/".
            repository.Prefixes.Add(location + "/");
            repository.Start();
            // The serving loop is not awaited, and it ends once the listener is disposed at the
            // end of the test.
            _ = this.ServeFiles(repository);
        }

        await Cli.Run("add", "ios", "--name", "i", "--udid", U1, "--developerDiskLocation", location, "--restartSpringboard", "--settings", this.temp.Settings);
        var (vncPort, webDriverPort) = (Cli.FreePort(), Cli.FreePort());

        var run = Cli.Run("vnc", "i", "--vncPort", $"{vncPort}", "--webDriverPort", $"{webDriverPort}", "--singleConnection", "--settings", this.temp.Settings);
        using (var client = await Cli.ConnectVnc(vncPort))
        {
            using var http = new HttpClient();
            // The WebDriver port can open after the VNC connection, so the test waits for it
            // before the session request.
            await Cli.WaitForPort(webDriverPort);
            var session = JsonNode.Parse(await http.GetStringAsync($"http://127.0.0.1:{webDriverPort}/wd/hub/session"))!["value"]!;
            // The VNC desktop name is the connection name, and 320x240 is the screen size the
            // device server reports.
            Assert.Equal(("i", 320, 240), (client.Name, client.Width, client.Height));
            Assert.Equal(100, (int)session["capabilities"]!["appium:mjpegServerScreenshotQuality"]!);
        }

        Assert.Equal(0, (await run.WaitAsync(TimeSpan.FromSeconds(20))).Code);
        // U1 had no image mounted, so the run mounts one, and --restartSpringboard leads to
        // exactly one restart.
        Assert.Equal((true, 1), (this.devices.Devices[0].ImageMounted, this.devices.Devices[0].SpringBoardRestarts));
    }

    /// <summary>
    /// A mounted image is not mounted again (the location holds none, which would fail), and SpringBoard is left alone unless asked.
    /// </summary>
    [Fact]
    public async Task TestLeavesAMountedImageAndSpringBoardAlone()
    {
        // The image is marked as already mounted, and the "empty" location does not exist, so any
        // mount attempt would fail the run.
        this.devices.Devices[1].ImageMounted = true;
        await Cli.Run("add", "ios", "--name", "i", "--udid", U2, "--developerDiskLocation", this.temp.Path("empty"), "--settings", this.temp.Settings);

        var (code, _, error) = await Cli.Run("test", "i", "--vncPort", "0", "--webDriverPort", "0", "--settings", this.temp.Settings);

        Assert.True(code == 0, error);
        Assert.Equal(0, this.devices.Devices[1].SpringBoardRestarts);
    }

    /// <summary>Answers each request with the file at its path under the temporary folder, or 404.</summary>
    private async Task ServeFiles(HttpListener listener)
    {
        while (listener.IsListening)
        {
            try
            {
                var context = await listener.GetContextAsync();
                // A request for /ddi/17.4/DeveloperDiskImage.dmg maps to the file written under
                // the temporary folder's ddi/17.4.
                var file = this.temp.Path(context.Request.Url!.AbsolutePath.TrimStart('/'));
                if (File.Exists(file))
                {
                    await context.Response.OutputStream.WriteAsync(File.ReadAllBytes(file));
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                // Close sends the response, whose body is empty in the 404 case.
                context.Response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Trim drops the trailing newline, so [^1] is the last non-empty line.
    /// </summary>
    private static JsonNode Last(string output) => JsonNode.Parse(output.Trim().Split('\n')[^1])!;

    private Task<(int Code, string Out, string Error)> Ios(params string[] args) => Cli.Run(["ios", .. args, "--settings", this.temp.Settings]);

    private async Task<JsonNode> Value(params string[] args)
    {
        var (code, output, error) = await this.Ios(args);
        Assert.True(code == 0, error);
        return Last(output)["Value"]!;
    }

    /// <summary>Zips Payload/Demo.app with an Info.plist naming com.example.demo 2.1.</summary>
    private string Ipa()
    {
        var path = this.temp.Path("Demo.ipa");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // The zip holds only the Info.plist entry, and the writer is disposed before the archive,
        // so the entry is flushed before the file is finalized.
        using var writer = new StreamWriter(zip.CreateEntry("Payload/Demo.app/Info.plist").Open());
        writer.Write("<plist version=\"1.0\"><dict><key>CFBundleIdentifier</key><string>com.example.demo</string><key>CFBundleName</key><string>Demo</string><key>CFBundleShortVersionString</key><string>2.1</string></dict></plist>");
        return path;
    }
}
