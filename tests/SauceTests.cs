using StandIns;
using Xunit;

namespace Keysight.Gateways.Tests;

/// <summary>
/// The sauce and sauce-storage commands against the Sauce stand-in, found through EPGW_SAUCE_URL. HOME is a temporary folder.
/// </summary>
[Collection("Environment")]
public sealed class SauceTests : IDisposable
{
    private readonly TempFolder temp = new();
    private readonly EnvironmentScope environment = new();
    private readonly SauceStandIn server = new();

    public SauceTests()
    {
        this.environment.Set("HOME", this.temp.Home).Set("EPGW_SAUCE_URL", $"http://127.0.0.1:{this.server.Start(0, "/wd/hub")}");
    }

    public void Dispose()
    {
        this.server.Dispose();
        this.environment.Dispose();
        this.temp.Dispose();
    }

    /// <summary>
    /// A location set with no session in progress ends on an error; an app that another reader holds open is uploaded.
    /// </summary>
    [Theory]
    [InlineData("\"Status\":\"Error\"", "sauce", "setlocation", "--latitude", "1", "--longitude", "2")]
    [InlineData("\"Status\":\"Ready\"", "sauce-storage", "upload", "--path", "{app}")]
    public async Task SauceCommandsReportTheirOutcome(string status, params string[] args)
    {
        var app = this.temp.RedPng("app.apk");
        using var reader = new FileStream(app, FileMode.Open, FileAccess.Read, FileShare.Read);

        var (code, output, _) = await Cli.Run([.. args.Select(a => a.Replace("{app}", app)), "--user", "u", "--apiKey", "k", "--dataCenter", "us-west-1", "--settings", this.temp.Settings]);

        Assert.Equal(0, code);
        Assert.Contains(status, output.Trim().Split('\n')[^1]);
    }
}
