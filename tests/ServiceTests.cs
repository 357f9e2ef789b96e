using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Keysight.Gateways.Service;
using Xunit;

namespace Keysight.Gateways.Tests;

/// <summary>
/// The web service as the "service" command builds it (GatewayOperations.Service), on 127.0.0.1 with Basic
/// authentication u:p. Program.Run cannot be stopped from a test, so the handler is called with a token.
/// </summary>
[Collection("Environment")]
public sealed class ServiceTests : IAsyncLifetime
{
    /// <summary>
    /// ASP.NET Core picks its data-protection key folder once per process (LOCALAPPDATA, else HOME) and may write
    /// keys there after a test ends: one folder serves the whole run and is removed when the process exits.
    /// </summary>
    private static readonly string KeyFolder = CreateKeyFolder();

    private readonly TempFolder temp = new();
    private readonly EnvironmentScope environment = new();
    private readonly CancellationTokenSource stop = new(TimeSpan.FromSeconds(60));
    private Task? service;

    public ServiceTests()
    {
        this.environment.Set("HOME", this.temp.Home).Set("LOCALAPPDATA", KeyFolder);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        this.stop.Cancel();
        if (this.service is not null)
        {
            await this.service.WaitAsync(TimeSpan.FromSeconds(20)).ContinueWith(_ => { });
        }

        this.environment.Dispose();
        this.temp.Dispose();
    }

    [Fact]
    public async Task PostedConnectionIsListed()
    {
        using var http = await this.Start(this.temp.Store());

        var posted = await http.PostAsJsonAsync("connection/screenshot", new { connectionDisplayName = "shot", screenshotPath = this.temp.RedPng() });
        var list = await http.GetFromJsonAsync<JsonObject>("connection");

        Assert.Equal(HttpStatusCode.Created, posted.StatusCode);
        var item = Assert.Single(list!["items"]!.AsArray())!["metadata"]!;
        Assert.Equal(("shot", "screenshot"), ((string?)item["displayName"], (string?)item["gateway"]));
    }

    [Theory]
    [InlineData("GET", "connection", false, HttpStatusCode.Unauthorized)]
    [InlineData("POST", "connection/nope", true, HttpStatusCode.NotFound)]
    [InlineData("PUT", "connection/screenshot/missing", true, HttpStatusCode.NotFound)]
    [InlineData("POST", "connection/screenshot/missing/start", true, HttpStatusCode.NotFound)]
    public async Task ServiceRejectsBadRequests(string method, string path, bool authenticate, HttpStatusCode expected)
    {
        using var http = await this.Start(this.temp.Store());
        if (!authenticate)
        {
            http.DefaultRequestHeaders.Authorization = null;
        }

        var response = await http.SendAsync(new HttpRequestMessage(new HttpMethod(method), path) { Content = JsonContent.Create(new { screenshotPath = "x.png" }) });

        Assert.Equal(expected, response.StatusCode);
    }

    [Fact]
    public async Task TutorialConnectionCannotBeChanged()
    {
        using var http = await this.Start(StudioTests.Store(this.temp));

        var response = await http.PutAsJsonAsync($"connection/tutorial/{StudioTests.Tutorial}", new { connectionDisplayName = "x" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    private static string CreateKeyFolder()
    {
        var folder = new TempFolder();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => folder.Dispose();
        return folder.Root;
    }

    /// <summary>Starts the service on a free port and waits (at most 15 s) until it answers.</summary>
    internal async Task<HttpClient> Start(IGatewaySettingsStore store)
    {
        var port = Cli.FreePort();
        using (new EnvironmentScope().Set("ASPNETCORE_URLS", $"http://127.0.0.1:{port}"))
        {
            var operations = new GatewayOperations(Program.Gateways, new GatewayEnvironmentVariables(), null);
            this.service = operations.Service(store, new ServiceOptions { Username = "u", Password = "p" }, this.stop.Token);
        }

        var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/api/v1/"), Timeout = TimeSpan.FromSeconds(10) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String("u:p"u8));
        for (var deadline = DateTime.UtcNow.AddSeconds(15); ; await Task.Delay(100))
        {
            Assert.False(this.service.IsCompleted, this.service.Exception?.ToString());
            try
            {
                (await http.GetAsync("connection")).EnsureSuccessStatusCode();
                return http;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline)
            {
            }
        }
    }
}
