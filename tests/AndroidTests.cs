using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Keysight.Vnc.RemoteViewing;
using Xunit;

namespace Keysight.Gateways.Tests;

/// <summary>
/// The android gateway against the adb stand-in (stubs/bin/adb), and the demo gateway on a trace file.
/// </summary>
[Collection("Environment")]
public sealed class AndroidTests : IDisposable
{
    private readonly TempFolder temp = new();
    private readonly EnvironmentScope environment = new();

    public AndroidTests()
    {
        this.environment.Set("HOME", this.temp.Home).Set("ADB_STANDIN_DIR", this.temp.Path("adb")).Set("ADB_STANDIN_DEVICES", "emulator-5554");
    }

    private string ControlLog => this.temp.Path(Path.Combine("adb", "control.log"));

    public void Dispose()
    {
        this.environment.Dispose();
        this.temp.Dispose();
    }

    /// <summary>
    /// The device's 720x1280 screen comes as 448x800 video with --maxSize 800; a tap reaches the device as touch down and
    /// up in its own coordinates; the raw H.264 goes to the trace file.
    /// </summary>
    [Fact]
    public async Task AndroidServesTheScreenTakesATapAndWritesTheTrace()
    {
        var trace = this.temp.Path("a.trace");
        await this.AddAndroid("--videoTraceFile", trace);

        await this.Serve("a", client =>
        {
            Assert.Equal((448, 800), (client.Width, client.Height));
            AssertRed(client, 84, 40);
            client.SendPointer(112, 200, 1);
            client.SendPointer(112, 200, 0);
            // The pointer events go out asynchronously, and leaving the callback closes the single
            // connection, so the loop polls every 100 ms until "touch up" shows in the log. After
            // 10 s it gives up quietly and the EndsWith assertion below fails instead.
            for (var deadline = DateTime.UtcNow.AddSeconds(10); !File.ReadAllText(this.ControlLog).Contains("touch up") && DateTime.UtcNow < deadline;)
            {
                Thread.Sleep(100);
            }
        });

        // Only the first five bytes are compared: they show that the trace starts with the raw
        // stream and has no header of its own in front of it.
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x67 }, File.ReadAllBytes(trace)[..5]);
        var log = File.ReadAllText(this.ControlLog);
        // max_size and max_fps come from AddAndroid's --maxSize 800 and --maxFps 5; the bit rate
        // and stay_awake values are ones that AddAndroid does not pass.
        Assert.Contains("max_size=800 video_bit_rate=8000000 max_fps=5 stay_awake=false", log);
        // The tap at 112,200 in the 448x800 picture is scaled back to the 720x1280 device: 112 ×
        // 720 / 448 = 180 and 200 × 1280 / 800 = 320.
        Assert.EndsWith("touch down 180,320\ntouch up 180,320\n", log);
    }

    [Theory]
    [InlineData("none", "No Android device is connected")]
    [InlineData("emulator-5554,emulator-5556", "Several Android devices are connected (emulator-5554, emulator-5556); choose one with --serial")]
    public async Task AndroidFailsUnlessAdbListsOneDevice(string devices, string message)
    {
        await this.AddAndroid();
        // The device list changes only after "add" has succeeded, so just the "test" run sees
        // "none" or two serials; --vncPort 0 leaves the choice of port to the run.
        this.environment.Set("ADB_STANDIN_DEVICES", devices);

        var (code, output, error) = await Cli.Run("test", "a", "--vncPort", "0", "--settings", this.temp.Settings);

        Assert.NotEqual(0, code);
        Assert.Contains(message, output + error);
    }

    [Fact]
    public async Task DemoPlaysTheDefaultTrace()
    {
        await AddDemo(this.temp.Settings);

        await this.Serve("d", client =>
        {
            Assert.Equal((320, 240), (client.Width, client.Height));
            AssertRed(client, 60, 10);
        });
    }

    /// <summary>The demo's WebDriver endpoint creates a session (the gateway then reports it) and launches an app after --launchAppDelay.</summary>
    [Fact]
    public async Task DemoLaunchesTheAppAfterTheDelay()
    {
        await AddDemo(this.temp.Settings, "--launchAppDelay", "1");
        var port = Cli.FreePort();
        var webDriverPort = Cli.FreePort();
        // The run is started without being awaited; it keeps going while the VNC client, and after
        // it the HTTP calls, talk to it.
        var run = Cli.Run("vnc", "d", "--vncPort", $"{port}", "--webDriverPort", $"{webDriverPort}", "--singleConnection", "--settings", this.temp.Settings);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{webDriverPort}/wd/hub/") };
        using (var client = await Cli.ConnectVnc(port))
        {
            await Cli.WaitForPort(webDriverPort);

            var created = await http.PostAsJsonAsync("session", new { capabilities = new { alwaysMatch = new { platformName = "Android" } } });
            var id = (string)(await created.Content.ReadFromJsonAsync<JsonObject>())!["value"]!["sessionId"]!;
            // A GET on "session" must report the id that the POST just created.
            Assert.Equal(id, (string)(await http.GetFromJsonAsync<JsonObject>("session"))!["value"]!["sessionId"]!);

            var watch = Stopwatch.StartNew();
            var launched = await http.PostAsJsonAsync($"session/{id}/appium/device/activate_app", new { appId = "com.example" });
            Assert.True(launched.IsSuccessStatusCode);
            // With --launchAppDelay 1 the call must take at least about a second; the lower bound
            // of 0.95 s leaves room for timer slack, and 10 s is only an upper limit.
            Assert.InRange(watch.Elapsed, TimeSpan.FromSeconds(0.95), TimeSpan.FromSeconds(10));
        }

        // Leaving the using block closed the one VNC connection, so the run must now end by itself
        // with code 0.
        Assert.Equal(0, (await run.WaitAsync(TimeSpan.FromSeconds(20))).Code);
    }

    private static void AssertRed(VncClient client, int x, int y)
    {
        // Rgb holds 3 bytes per pixel, row by row, so the pixel at (x, y) starts at ((y × Width) +
        // x) × 3; for 84,40 on a 448-wide picture that is byte (40 × 448 + 84) × 3 = 54012.
        var pixel = client.Rgb.AsSpan(((y * client.Width) + x) * 3, 3).ToArray();
        // The thresholds accept any strongly red pixel rather than exactly 255,0,0, so small
        // shifts in the colour still pass.
        Assert.True(pixel[0] > 180 && pixel[1] < 70 && pixel[2] < 70, $"expected red at {x},{y}, got {string.Join(',', pixel)}");
    }

    private static async Task AddDemo(string settings, params string[] options) =>
        Assert.Equal(0, (await Cli.Run(["add", "demo", "--name", "d", "--connectDelay", "0", "--disconnectDelay", "0", "--settings", settings, .. options])).Code);

    private async Task AddAndroid(params string[] options) =>
        Assert.Equal(0, (await Cli.Run(["add", "android", "--name", "a", "--adbPath", Cli.Stub("adb"), "--maxSize", "800", "--maxFps", "5", "--settings", this.temp.Settings, .. options])).Code);

    /// <summary>Runs vnc NAME --singleConnection, hands one VNC client to <paramref name="check"/>, and expects a clean exit once it leaves.</summary>
    private async Task Serve(string name, Action<VncClient> check)
    {
        var port = Cli.FreePort();
        // The run starts before the client connects, and --singleConnection makes it end once that
        // first VNC session is over.
        var run = Cli.Run("vnc", name, "--vncPort", $"{port}", "--singleConnection", "--settings", this.temp.Settings);
        using (var client = await Cli.ConnectVnc(port))
        {
            check(client);
        }

        // The exit code is read only after the client is disposed; the 30 s limit stops a run that
        // never ends from hanging the test, and stderr becomes the message of a failed assertion.
        var (code, _, error) = await run.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(code == 0, error);
    }
}
