/*
 * Tests the web service in the same process through GatewayOperations.Service, running under a
 * token that DisposeAsync cancels, and calls its REST endpoints with Basic authentication. Start
 * sets ASPNETCORE_URLS to a free port only for the Service call, then polls until "connection"
 * answers. One test builds ConnectionClient and EpgwClient directly and runs a shell script in
 * place of a child gateway. HOME changes for each test, while LOCALAPPDATA always points to the
 * one key folder shared by the whole process.
 */
using System.Diagnostics;
using System.IO.Abstractions;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using Keysight.Gateways.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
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
    /// <summary>
    /// The 60 s limit ends the service even if a test never reaches DisposeAsync's Cancel.
    /// </summary>
    private readonly CancellationTokenSource stop = new(TimeSpan.FromSeconds(60));
    /// <summary>
    /// Set by Start; stays null in tests that never call it.
    /// </summary>
    private Task? service;

    public ServiceTests()
    {
        this.environment.Set("HOME", this.temp.Home).Set("LOCALAPPDATA", KeyFolder);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Cancelling first lets the service stop before the environment and the temporary folder
        // go away.
        this.stop.Cancel();
        if (this.service is not null)
        {
            // The ContinueWith swallows a fault, a cancellation or the 20 s timeout, so the
            // cleanup below always runs.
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
        // The list must hold exactly one item, and its metadata carries the display name and the
        // gateway.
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
            // With the header removed, the service must answer 401 before it looks at the path.
            http.DefaultRequestHeaders.Authorization = null;
        }

        // Every case sends the same JSON body, so only the method, the path and the authentication
        // vary.
        var response = await http.SendAsync(new HttpRequestMessage(new HttpMethod(method), path) { Content = JsonContent.Create(new { screenshotPath = "x.png" }) });

        Assert.Equal(expected, response.StatusCode);
    }

    [Fact]
    public async Task TutorialConnectionCannotBeChanged()
    {
        using var http = await this.Start(StudioTests.Store(this.temp));

        // Changing the tutorial connection from StudioTests' store must give 400.
        var response = await http.PutAsJsonAsync($"connection/tutorial/{StudioTests.Tutorial}", new { connectionDisplayName = "x" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    /// <summary>
    /// Start and Stop of a child gateway return once the child ends, whether or not it reported that it ran or stopped.
    /// </summary>
    [Theory]
    [InlineData("exit 3", ConnectionPhase.Failed)]
    [InlineData("echo '{\"MessageType\":\"Progress\",\"Status\":\"Connecting\",\"Message\":\"m\"}'; exec sleep 30", ConnectionPhase.Starting)]
    public async Task ChildClientReturnsWhenTheChildEnds(string script, ConnectionPhase expectedPhase)
    {
        var fileSystem = new FileSystem();
        var connections = new ConnectionClient(this.temp.Store(), Program.Gateways, new ServiceCollection().BuildServiceProvider(), NullLogger<ConnectionClient>.Instance);
        var client = new EpgwClient(connections, new EggplantEnvironment(fileSystem, NullLogger<EggplantEnvironment>.Instance), fileSystem, new EpgwClientOptions(), NullLogger<EpgwClient>.Instance);
        var connection = new Connection { Metadata = { Name = "c" }, Spec = { Connected = true }, Status = { Phase = ConnectionPhase.Starting } };

        // "exit 3" must leave the connection Failed; a child that reports Connecting and then
        // sleeps must leave it Starting. Either way Run must complete within 10 s.
        await client.Run(connection, new ProcessStartInfo("sh", ["-c", script]) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true }, default).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(expectedPhase, connection.Status.Phase);

        // Stop, given 1 s, must return within 10 s and mark the connection as no longer connected.
        await client.Stop(TimeSpan.FromSeconds(1)).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(connection.Spec.Connected);
    }

    /// <summary>
    /// A started connection serves its screen over a WebSocket, which ends once the browser closes it.
    /// </summary>
    [Fact]
    public async Task VncWebSocketEndsWhenTheBrowserClosesIt()
    {
        using var http = await this.Start(this.temp.Store());
        await http.PostAsJsonAsync("connection/screenshot", new { connectionDisplayName = "shot", screenshotPath = this.temp.RedPng() });
        // The id is the metadata name of the only listed connection, which is the one just posted.
        var id = (string?)(await http.GetFromJsonAsync<JsonObject>("connection"))!["items"]![0]!["metadata"]!["name"];
        (await http.PostAsync($"connection/screenshot/{id}/start", null)).EnsureSuccessStatusCode();
        // vncPort stays 0 until the started connection has a VNC port, so the loop polls every 100
        // ms until it has one.
        while ((int?)(await http.GetFromJsonAsync<JsonObject>($"connection/screenshot/{id}"))!["status"]!["vncPort"] == 0)
        {
            await Task.Delay(100);
        }

        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri(http.BaseAddress!.ToString().Replace("http", "ws") + $"connection/screenshot/{id}/vnc"), default);
        var buffer = new byte[64];
        var received = await socket.ReceiveAsync(buffer, default);
        // The first message on the socket is the RFB version greeting, so the VNC stream comes
        // straight through the WebSocket.
        Assert.Equal("RFB 003.008\n", System.Text.Encoding.ASCII.GetString(buffer, 0, received.Count));

        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
        // After the close, the next receive must end within 10 s; Record.ExceptionAsync accepts
        // both a close result and an exception.
        await Record.ExceptionAsync(() => socket.ReceiveAsync(buffer, default)).WaitAsync(TimeSpan.FromSeconds(10));
        (await http.PostAsync($"connection/screenshot/{id}/stop", null)).EnsureSuccessStatusCode();
    }

    private static string CreateKeyFolder()
    {
        var folder = new TempFolder();
        // The folder is removed only when the process exits, because keys may still be written
        // after a test has ended.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => folder.Dispose();
        return folder.Root;
    }

    /// <summary>Starts the service on a free port and waits (at most 15 s) until it answers.</summary>
    internal async Task<HttpClient> Start(IGatewaySettingsStore store)
    {
        var port = Cli.FreePort();
        // The variable is in place only while Service is called, so the host has to read it during
        // that call.
        using (new EnvironmentScope().Set("ASPNETCORE_URLS", $"http://127.0.0.1:{port}"))
        {
            var operations = new GatewayOperations(Program.Gateways, new GatewayEnvironmentVariables(), null);
            this.service = operations.Service(store, new ServiceOptions { Username = "u", Password = "p" }, this.stop.Token);
        }

        var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/api/v1/"), Timeout = TimeSpan.FromSeconds(10) };
        // The header carries "u:p" in Base64, matching the credentials given in ServiceOptions.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String("u:p"u8));
        // Each round first fails at once if the service task has ended, showing its exception. A
        // failed connect or a non-success status (which EnsureSuccessStatusCode also turns into
        // HttpRequestException) is retried every 100 ms until the 15 s deadline; after that the
        // exception propagates.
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
