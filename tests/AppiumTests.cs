using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Keysight.Gateways.Appium;
using StandIns;
using Xunit;

namespace Keysight.Gateways.Tests;

/// <summary>
/// The appium gateway against the Sauce stand-in's WebDriver hub as the Appium server. HOME is a temporary folder.
/// </summary>
[Collection("Environment")]
public sealed class AppiumTests : IDisposable
{
    private readonly TempFolder temp = new();
    private readonly EnvironmentScope environment = new();
    private readonly SauceStandIn server = new(anonymous: true);
    private readonly HttpClient http = new();

    public AppiumTests()
    {
        this.environment.Set("HOME", this.temp.Home);
    }

    public void Dispose()
    {
        this.http.Dispose();
        this.server.Dispose();
        this.environment.Dispose();
        this.temp.Dispose();
    }

    /// <summary>
    /// "vnc" serves the screen of the Appium session, routes the WebDriver endpoint to it and deletes it at the end.
    /// </summary>
    [Fact]
    public async Task VncServesTheAppiumSession()
    {
        var serverPort = this.server.Start(0, string.Empty);
        await this.AddAppium(serverPort);
        var (vncPort, webDriverPort) = (Cli.FreePort(), Cli.FreePort());

        var run = Cli.Run("vnc", "ap", "--vncPort", $"{vncPort}", "--webDriverPort", $"{webDriverPort}", "--singleConnection", "--settings", this.temp.Settings);
        string id;
        using (var client = await Cli.ConnectVnc(vncPort))
        {
            Assert.Equal(("ap", 320, 240), (client.Name, client.Width, client.Height));
            var session = await this.http.GetFromJsonAsync<JsonNode>($"http://127.0.0.1:{webDriverPort}/wd/hub/session");
            id = (string)session!["value"]!["sessionId"]!;
            var rect = await this.http.GetFromJsonAsync<JsonNode>($"http://127.0.0.1:{webDriverPort}/wd/hub/session/{id}/window/rect");
            Assert.Equal(160, (int)rect!["value"]!["width"]!);
        }

        Assert.Equal(0, (await run.WaitAsync(TimeSpan.FromSeconds(20))).Code);
        Assert.Equal(HttpStatusCode.NotFound, (await this.http.GetAsync($"http://127.0.0.1:{serverPort}/session/{id}/window/rect")).StatusCode);
    }

    /// <summary>
    /// Only the set capabilities are asked for, the Appium ones with their prefix.
    /// </summary>
    [Fact]
    public void CapabilitiesAreTheSetOnes()
    {
        var capabilities = new AppiumCapabilities { PlatformName = "iOS", Udid = "u-1", MjpegScalingFactor = 50, XcodeOrgId = "org" };

        Assert.Equal(
            """{"platformName":"iOS","appium:udid":"u-1","appium:mjpegScalingFactor":50,"appium:xcodeOrgId":"org"}""",
            AppiumGateway.GetCapabilities(capabilities).ToJsonString());
    }

    /// <summary>
    /// The session is started under the server's prefix.
    /// </summary>
    [Fact]
    public async Task TestUsesTheServerPrefix()
    {
        await this.AddAppium(this.server.Start(0, "/wd/hub"), "--appiumServerPrefix", "/wd/hub");

        var (code, output, error) = await Cli.Run("test", "ap", "--vncPort", "0", "--webDriverPort", "0", "--settings", this.temp.Settings);

        Assert.True(code == 0, output + error);
    }

    /// <summary>
    /// An Appium server that does not answer fails the start, naming its address.
    /// </summary>
    [Fact]
    public async Task TestFailsWhenTheServerDoesNotAnswer()
    {
        var port = Cli.FreePort();
        await this.AddAppium(port);

        var (code, _, _) = await Cli.Run("test", "ap", "--vncPort", "0", "--webDriverPort", "0", "--settings", this.temp.Settings, "--log", this.temp.Path("Logs"));

        Assert.NotEqual(0, code);
        var log = File.ReadAllText(Directory.GetFiles(this.temp.Path("Logs")).Single());
        Assert.Contains($"Cannot reach the WebDriver server at http://127.0.0.1:{port}/", log);
    }

    private async Task AddAppium(int port, params string[] options)
    {
        var (code, _, error) = await Cli.Run(["add", "appium", "--name", "ap", "--platformName", "Android", "--deviceId", "emulator-5554", "--appiumServerPort", $"{port}", "--settings", this.temp.Settings, .. options]);
        Assert.True(code == 0, error);
    }
}
