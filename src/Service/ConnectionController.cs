namespace Keysight.Gateways.Service;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Asp.Versioning;
using Keysight.Gateways;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.Threading;
using Nerdbank.Streams;

/// <summary>
/// Represents the web API to start and stop connections.
/// </summary>
[Route("api/v{version:apiVersion}/[controller]")]
[ApiController]
[EnableCors]
public class ConnectionController : ControllerBase
{
    /// <summary>
    /// Each gateway is looked up by its ShortName, ignoring case. The shared settings store
    /// persists saved connections, and the connection client reports live state.
    /// </summary>
    private readonly IList<Gateway> gateways;
    private readonly ConnectionClient connectionClient;
    private readonly ILogger<ConnectionController> logger;
    private readonly IGatewaySettingsStore settingsStore;
    private readonly IHostApplicationLifetime applicationLifetime;

    public ConnectionController(IList<Gateway> gateways, ConnectionClient connectionClient, IGatewaySettingsStore settingsStore, IHostApplicationLifetime applicationLifetime, ILogger<ConnectionController> logger)
    {
        ArgumentNullException.ThrowIfNull(gateways, nameof(gateways));
        ArgumentNullException.ThrowIfNull(connectionClient, nameof(connectionClient));
        ArgumentNullException.ThrowIfNull(logger, nameof(logger));
        ArgumentNullException.ThrowIfNull(settingsStore, nameof(settingsStore));
        ArgumentNullException.ThrowIfNull(applicationLifetime, nameof(applicationLifetime));

        this.gateways = gateways;
        this.connectionClient = connectionClient;
        this.logger = logger;
        this.settingsStore = settingsStore;
        this.applicationLifetime = applicationLifetime;
    }

    [HttpGet]
    [ApiVersion("1.0")]
    [ProducesResponseType(typeof(ConnectionList), 200, "application/json")]
    public async Task<ActionResult> GetConnections(CancellationToken cancellationToken)
    {
        var connections = await this.connectionClient.GetConnections(cancellationToken);
        return this.Ok(connections);
    }

    [HttpGet("{gateway}/{id}")]
    [ApiVersion("1.0")]
    [ProducesResponseType(typeof(Connection), 200, "application/json")]
    [ProducesResponseType(typeof(void), 404)]
    public async Task<ActionResult> GetConnection(string gateway, string id, CancellationToken cancellationToken)
    {
        var connection = await this.connectionClient.GetConnection(gateway, id, cancellationToken);
        if (connection != null)
        {
            return this.Ok(connection);
        }

        return this.NotFound();
    }

    [NonAction]
    public virtual Gateway? GetGateway(string gatewayType)
    {
        // Returns null when no gateway matches, which the actions turn into 404. SingleOrDefault
        // throws if two gateways share a ShortName that differs only in case.
        return this.gateways.SingleOrDefault(g => string.Equals(g.ShortName, gatewayType, StringComparison.OrdinalIgnoreCase));
    }

    [NonAction]
    public virtual GatewayConnectionOptions? GetGatewayConnectionOptions(JsonElement connectionOptions, Type optionsType)
    {
        // Property names match regardless of case, and quoted numbers are accepted, so "5900"
        // reads the same as 5900.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
        };

        // Gives null for a JSON null, or when optionsType does not derive from
        // GatewayConnectionOptions. Malformed JSON throws JsonException instead.
        return JsonSerializer.Deserialize(connectionOptions, optionsType, options) as GatewayConnectionOptions;
    }

    /// <summary>
    /// Create a new connection on a gateway.
    /// </summary>
    /// <param name="gateway">The name of the gateway where the connection should be created.</param>
    /// <param name="connectionOptions">
    /// The options for the new connection. The value of <see cref="GatewayConnectionOptions.GatewayName"/> is ignored;
    /// the gateway will be set to the value of <paramref name="gateway"/>.
    /// </param>
    [HttpPost]
    [ApiVersion("1.0")]
    [Consumes("application/json")]
    [ProducesResponseType(201)]
    [ProducesResponseType(typeof(void), 400)]
    public virtual ActionResult SaveConnection(string gateway, GatewayConnectionOptions connectionOptions)
    {
        if (connectionOptions != null)
        {
            // This must run before ConnectionName is overwritten below, so the client's name can
            // still serve as the display name. The fallback order is display name, then connection
            // name, then the gateway.
            connectionOptions.ConnectionDisplayName = connectionOptions.ConnectionDisplayName ?? connectionOptions.ConnectionName ?? gateway;
            connectionOptions.GatewayName = gateway;
            // The ID is always generated here, so every POST creates a new connection even if the
            // body repeats an existing name.
            connectionOptions.ConnectionName = Guid.NewGuid().ToString();
            this.settingsStore.SaveConnection(connectionOptions);

            return this.CreatedAtRoute(string.Empty, new { gateway = connectionOptions.GatewayName, id = connectionOptions.ConnectionName });
        }

        return this.BadRequest();
    }

    /// <summary>
    /// Create a new connection on a gateway.
    /// </summary>
    /// <param name="gatewayType">The name of the gateway where the connection should be created.</param>
    /// <param name="connectionOptions">
    /// The options for the new connection. The value of <see cref="GatewayConnectionOptions.GatewayName"/> is ignored;
    /// the gateway will be set to the value of <paramref name="gatewayType"/>.
    /// </param>
    [HttpPost("{gatewayType}")]
    [ApiVersion("1.0")]
    [Consumes(typeof(GatewayConnectionOptions), "application/json")]
    [ProducesResponseType(201)]
    [ProducesResponseType(typeof(void), 400)]
    public ActionResult SaveConnection(string gatewayType, JsonElement connectionOptions)
    {
        var gateway = this.GetGateway(gatewayType);
        if (gateway is null)
        {
            return this.NotFound();
        }

        // A null result passes through to the other overload, which answers 400. The
        // null-forgiving operator only satisfies the signature.
        var options = this.GetGatewayConnectionOptions(connectionOptions, gateway.OptionsType);
        // The gateway matched a non-null route value, so ShortName is non-null here. The stored
        // gateway name takes the registered casing rather than the URL's.
        return this.SaveConnection(gateway.ShortName!, options!);
    }

    /// <summary>
    /// Update an existing connection.
    /// </summary>
    /// <param name="gatewayType">The name of the gateway.</param>
    /// <param name="id">The ID of the connection to update.</param>
    /// <param name="connectionOptions">The updated options.</param>
    /// <returns>No content.</returns>
    [HttpPut("{gatewayType}/{id}")]
    [ApiVersion("1.0")]
    [Consumes("application/json")]
    [ProducesResponseType(200)]
    [ProducesResponseType(typeof(string), 404, "text/plain")]
    [ProducesResponseType(typeof(string), 400, "text/plain")]
    [ProducesResponseType(typeof(string), 500, "text/plain")]
    public ActionResult UpdateConnection(string gatewayType, string id, JsonElement connectionOptions)
    {
        var gateway = this.GetGateway(gatewayType);
        if (gateway is null)
        {
            return this.NotFound();
        }

        var options = this.GetGatewayConnectionOptions(connectionOptions, gateway.OptionsType);
        if (options is null)
        {
            return this.BadRequest();
        }

        // A NotFoundException maps to 404 and an InvalidOperationException to 400, both with the
        // store's message. Anything else is logged and answers a generic 500, so exception details
        // stay out of the response.
        try
        {
            // Ignore provided connections name and gateway type and use the value in the URL instead.
            options.GatewayName = gatewayType;
            options.ConnectionName = id;
            this.settingsStore.UpdateConnection(options);
            return this.Ok(new { gateway = gatewayType, id = id });
        }
        catch (NotFoundException ex)
        {
            return this.NotFound(ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return this.BadRequest(ex.Message);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "An unexpected error occurred.");
            return this.StatusCode(500, "An unexpected error occurred.");
        }
    }

    /// <summary>
    /// Deletes a connection.
    /// </summary>
    /// <param name="id">The unique ID of the connection.</param>
    /// <returns>No content.</returns>
    [HttpDelete("{id}")]
    [ApiVersion("1.0")]
    [ProducesResponseType(204)]
    [ProducesResponseType(typeof(string), 404, "text/plain")]
    [ProducesResponseType(typeof(string), 400, "text/plain")]
    [ProducesResponseType(typeof(string), 500, "text/plain")]
    public ActionResult DeleteConnection(string id, CancellationToken cancellationToken)
    {
        // Uses the same exception-to-status mapping as UpdateConnection.
        try
        {
            this.settingsStore.DeleteConnection(id);
            return this.NoContent();
        }
        catch (NotFoundException ex)
        {
            return this.NotFound(ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return this.BadRequest(ex.Message);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "An unexpected error occurred.");
            return this.StatusCode(500, "An unexpected error occurred.");
        }
    }

    /// <summary>
    /// Watch for updates to the list of connections.
    /// </summary>
    /// <remarks>
    /// Sends a new update to clients whenever the list of connections is updated, or when a connection's status changes.
    /// </remarks>
    [HttpGet("watch")]
    [ApiVersion("1.0")]
    [ProducesResponseType(typeof(object), 200, "text/event-stream")]
    public async Task Watch(CancellationToken cancellationToken)
    {
        // The stream ends on host shutdown as well as on client disconnect. Disposing the combined
        // source releases both registrations.
        using var stopping = this.applicationLifetime.ApplicationStopping.CombineWith(cancellationToken);
        var stoppingToken = stopping.Token;

        var response = this.HttpContext.Response;
        // Headers can only be set before the first flush, because the response has started after
        // it. Flushing right away lets the client see the stream open before any data exists.
        response.Headers.Append("Cache-Control", "no-cache");
        response.Headers.Append("Content-Type", "text/event-stream");

        await this.HttpContext.Response.Body.FlushAsync();

        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };

        // The first snapshot is sent at once. Each later pass blocks until the revision moves past
        // the one just sent.
        var connections = await this.connectionClient.GetConnections(stoppingToken);

        // If a client closes the connection, HttpResponse.WriteAsync() will throw an OperationCanceledException.
        // Catch that exception and end the method.
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                this.logger.LogInformation($"Sending connection list version {connections.Revision} to clients");
                // Each event is one server-sent event, "data: " plus the JSON and a blank line,
                // for example data: {"revision":3,...} followed by an empty line. Only the wait
                // below observes stoppingToken, so a single event is never cut off midway.
                await response.WriteAsync("data: ", cancellationToken: default);
                await JsonSerializer.SerializeAsync(response.Body, connections, options, cancellationToken: default);
                await response.WriteAsync("\n\n", cancellationToken: default);
                await response.Body.FlushAsync();

                connections = await this.connectionClient.WaitForUpdate(connections.Revision, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // The client has closed the connection (e.g. the browser has been closed). End the method.
            // Don't log an exception - this is a normal occurence.
        }
    }

    [HttpPost("{gateway}/{id}/start")]
    [ApiVersion("1.0")]
    [ProducesResponseType(202)]
    public async Task<ActionResult> Start(string gateway, string id, CancellationToken cancellationToken)
    {
        await this.connectionClient.StartConnection(gateway, id, cancellationToken);

        // 202 only acknowledges the request. Phase changes arrive later through the watch stream.
        return this.Accepted();
    }

    [HttpPost("{gateway}/{id}/stop")]
    [ApiVersion("1.0")]
    [ProducesResponseType(202)]
    public async Task<ActionResult> Stop(string gateway, string id, CancellationToken cancellationToken)
    {
        await this.connectionClient.StopConnection(gateway, id, cancellationToken);

        return this.Accepted();
    }

    [HttpGet("{gateway}/{id}/vnc")]
    [ApiVersion("1.0")]
    [AllowAnonymous]
    public async Task Vnc(string gateway, string id, CancellationToken cancellationToken)
    {
        if (this.HttpContext.WebSockets.IsWebSocketRequest)
        {
            // Opening the VNC stream before accepting means a failure to reach the connection
            // fails the plain HTTP request rather than a socket that is already open.
            using var stream = await this.connectionClient.Vnc(gateway, id, cancellationToken);
            using var webSocket = await this.HttpContext.WebSockets.AcceptWebSocketAsync();
            var webSocketStream = webSocket.AsStream();

            var vncToWebSocketReadTask = stream.CopyToAsync(webSocketStream);
            var webSocketToVncReadTask = webSocketStream.CopyToAsync(stream);

            // Once either side ends, leaving the using blocks closes both streams, which ends the other copy.
            await Task.WhenAny(vncToWebSocketReadTask, webSocketToVncReadTask);
        }
        else
        {
            // Plain HTTP requests get an empty 400.
            this.HttpContext.Response.StatusCode = 400;
        }
    }
}
