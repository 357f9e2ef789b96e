namespace Keysight.Gateways.Service;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Keysight.Gateways;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

/// <summary>
/// Keeps the connections of the settings store and runs them in child gateways.
/// </summary>
public class ConnectionClient : IAsyncDisposable
{
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(10);

    private readonly IGatewaySettingsStore store;
    private readonly IList<Gateway> gateways;
    private readonly Lazy<GatewayClientFactory> clientFactory;
    private readonly ILogger<ConnectionClient> logger;
    private readonly object gate = new();
    private readonly Dictionary<string, Connection> connections = new();
    private readonly Dictionary<string, GatewayClient> clients = new();
    private TaskCompletionSource changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private long revision;

    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectionClient"/> class. The <see cref="GatewayClientFactory"/>
    /// is resolved from <paramref name="serviceProvider"/> on first use, because it depends on this client.
    /// </summary>
    public ConnectionClient(IGatewaySettingsStore store, IList<Gateway> gateways, IServiceProvider serviceProvider, ILogger<ConnectionClient> logger)
    {
        ArgumentNullException.ThrowIfNull(store, nameof(store));
        ArgumentNullException.ThrowIfNull(gateways, nameof(gateways));
        ArgumentNullException.ThrowIfNull(serviceProvider, nameof(serviceProvider));
        ArgumentNullException.ThrowIfNull(logger, nameof(logger));

        this.store = store;
        this.gateways = gateways;
        this.clientFactory = new Lazy<GatewayClientFactory>(() => serviceProvider.GetRequiredService<GatewayClientFactory>());
        this.logger = logger;
    }

    /// <summary>
    /// Returns all connections at the current revision.
    /// </summary>
    public virtual Task<ConnectionList> GetConnections(CancellationToken cancellationToken) => Task.FromResult(this.Refresh());

    /// <summary>
    /// Returns connection <paramref name="id"/> of gateway <paramref name="gateway"/>, or null when there is none.
    /// </summary>
    public virtual Task<Connection?> GetConnection(string gateway, string id, CancellationToken cancellationToken)
    {
        this.Refresh();

        lock (this.gate)
        {
            return Task.FromResult(this.connections.GetValueOrDefault(id) is { } connection && string.Equals(connection.Metadata.Gateway, gateway, StringComparison.OrdinalIgnoreCase) ? connection : null);
        }
    }

    /// <summary>
    /// Completes with the connections once their revision differs from <paramref name="revision"/>.
    /// </summary>
    public virtual async Task<ConnectionList> WaitForUpdate(long revision, CancellationToken cancellationToken)
    {
        while (true)
        {
            Task changed;
            lock (this.gate)
            {
                changed = this.changed.Task;
            }

            using var storeWatch = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var storeChanged = this.WaitForStore(storeWatch.Token);
            var connections = this.Refresh();
            if (connections.Revision != revision)
            {
                await storeWatch.CancelAsync().ConfigureAwait(false);
                return connections;
            }

            await Task.WhenAny(changed, storeChanged).ConfigureAwait(false);
            await storeWatch.CancelAsync().ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Starts a child gateway for a connection and waits until it reports progress or ends.
    /// </summary>
    public virtual async Task StartConnection(string gateway, string id, CancellationToken cancellationToken)
    {
        var current = await this.GetConnection(gateway, id, cancellationToken).ConfigureAwait(false)
            ?? throw new NotFoundException($"The connection '{id}' of gateway '{gateway}' does not exist.");
        var implementation = this.GetGateway(current.Metadata.Gateway)
            ?? throw new NotFoundException($"The gateway '{current.Metadata.Gateway}' is not available on this platform.");
        var options = this.store.GetConnection(id, implementation.OptionsType, true)
            ?? throw new NotFoundException($"The connection '{id}' does not exist.");

        var variables = EnvironmentGatewaySettingsStore.GetVariables(options);
        variables["EPGW_GATEWAY_NAME"] = implementation.ShortName;
        variables["EPGW_CONNECTION_NAME"] = id;

        // Each run gets its own Connection, so a child of an earlier run that is still exiting cannot update this one.
        GatewayClient client;
        Connection connection;
        lock (this.gate)
        {
            if (this.clients.ContainsKey(id))
            {
                return;
            }

            client = this.clientFactory.Value.Create();
            connection = new Connection() { Metadata = current.Metadata, Spec = { Connected = true }, Status = { Phase = ConnectionPhase.Starting } };
            this.connections[id] = connection;
            this.clients[id] = client;
            this.Notify();
        }

        this.logger.LogInformation("Starting connection {Id} ({Gateway}).", id, implementation.ShortName);

        try
        {
            // A child that exits before it runs completes Start and reports Spec.Connected = false.
            var started = client.Start(connection, variables, this.store.GetLogOptions(id));
            while (true)
            {
                Task changed;
                lock (this.gate)
                {
                    changed = this.changed.Task;
                }

                if (started.IsCompleted || !connection.Spec.Connected)
                {
                    break;
                }

                await Task.WhenAny(started, changed).WaitAsync(cancellationToken).ConfigureAwait(false);
            }

            if (started.IsCompleted)
            {
                await started.ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            this.logger.LogError(ex, "Could not start connection {Id}.", id);
            lock (this.gate)
            {
                this.clients.Remove(id);
                connection.Spec.Connected = false;
                connection.Status.Phase = ConnectionPhase.Failed;
                connection.Status.Message = ex.Message;
                this.Notify();
            }

            throw;
        }
    }

    /// <summary>
    /// Stops the child gateway of a connection.
    /// </summary>
    public virtual async Task StopConnection(string gateway, string id, CancellationToken cancellationToken)
    {
        var connection = await this.GetConnection(gateway, id, cancellationToken).ConfigureAwait(false)
            ?? throw new NotFoundException($"The connection '{id}' of gateway '{gateway}' does not exist.");

        GatewayClient? client;
        lock (this.gate)
        {
            this.clients.Remove(id, out client);
            connection.Spec.Connected = false;
            if (client is not null)
            {
                connection.Status.Phase = ConnectionPhase.Terminating;
            }

            this.Notify();
        }

        if (client is not null)
        {
            this.logger.LogInformation("Stopping connection {Id}.", id);
            await this.Stop(client, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Records a change that a child gateway made to <paramref name="connection"/> and notifies the waiters.
    /// </summary>
    public virtual Task UpdateConnection(Connection connection, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection, nameof(connection));

        lock (this.gate)
        {
            var name = connection.Metadata.Name;
            if (name is not null && this.connections.GetValueOrDefault(name) == connection)
            {
                if (!connection.Spec.Connected)
                {
                    this.clients.Remove(name);
                }

                this.Notify();
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens a TCP stream to the VNC server of the child gateway of a connection.
    /// </summary>
    public virtual async Task<Stream> Vnc(string gateway, string id, CancellationToken cancellationToken)
    {
        var connection = await this.GetConnection(gateway, id, cancellationToken).ConfigureAwait(false)
            ?? throw new NotFoundException($"The connection '{id}' of gateway '{gateway}' does not exist.");
        var port = connection.Status.VncPort;
        if (port == 0)
        {
            throw new NotFoundException($"The connection '{id}' is not running.");
        }

        // The child listens on the service's address; a host name or a wildcard is reached through the loopback address.
        var address = IPAddress.TryParse(connection.Status.VncHost, out var host) && !host.Equals(IPAddress.Any) && !host.Equals(IPAddress.IPv6Any) ? host : IPAddress.Loopback;
        var client = new TcpClient(address.AddressFamily);
        try
        {
            await client.ConnectAsync(address, port, cancellationToken).ConfigureAwait(false);
            return client.GetStream();
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Stops all running child gateways.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        List<GatewayClient> running;
        lock (this.gate)
        {
            running = this.clients.Values.ToList();
            this.clients.Clear();
        }

        await Task.WhenAll(running.Select(c => this.Stop(c, CancellationToken.None))).ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }

    private async Task Stop(GatewayClient client, CancellationToken cancellationToken)
    {
        try
        {
            // Stop kills the child after the timeout and completes once the child's output ends.
            await client.Stop(StopTimeout).WaitAsync(StopTimeout * 2, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidOperationException)
        {
            this.logger.LogWarning(ex, "A child gateway did not confirm that it stopped.");
        }
    }

    private async Task WaitForStore(CancellationToken cancellationToken)
    {
        try
        {
            await this.store.WaitForChanged(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // E.g. the settings directory does not exist yet: poll instead.
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
        }
    }

    private ConnectionList Refresh()
    {
        lock (this.gate)
        {
            var names = this.store.ListConnections();
            var changed = false;

            foreach (var name in names)
            {
                var gatewayName = this.store.GetGatewayName(name);
                var optionsType = this.GetGateway(gatewayName)?.OptionsType ?? typeof(GatewayConnectionOptions);
                var displayName = this.store.GetConnection(name, optionsType, false)?.ConnectionDisplayName ?? name;

                if (!this.connections.TryGetValue(name, out var connection))
                {
                    this.connections[name] = connection = new Connection() { Metadata = { Name = name } };
                    changed = true;
                }

                if (connection.Metadata.DisplayName != displayName || connection.Metadata.Gateway != gatewayName)
                {
                    connection.Metadata.DisplayName = displayName;
                    connection.Metadata.Gateway = gatewayName;
                    changed = true;
                }
            }

            // A deleted connection stays listed while its child gateway runs.
            foreach (var name in this.connections.Keys.Except(names).Where(n => !this.clients.ContainsKey(n)).ToList())
            {
                this.connections.Remove(name);
                changed = true;
            }

            if (changed)
            {
                this.Notify();
            }

            return new ConnectionList()
            {
                Revision = this.revision,
                Items = this.connections.Values.OrderBy(c => c.Metadata.Name, StringComparer.Ordinal).ToList(),
            };
        }
    }

    private Gateway? GetGateway(string? shortName) =>
        this.gateways.SingleOrDefault(g => string.Equals(g.ShortName, shortName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Raises the revision and wakes the waiters; called while holding the lock.
    /// </summary>
    private void Notify()
    {
        this.revision++;
        var previous = this.changed;
        this.changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        previous.SetResult();
    }
}
