using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Keysight.Gateways
{
    /// <summary>
    /// Stores named connections.
    /// </summary>
    public interface IGatewaySettingsStore
    {
        /// <summary>
        /// Gets the options of this store.
        /// </summary>
        GatewaySettingsStoreOptions GatewaySettingsStoreOptions { get; }

        /// <summary>
        /// Returns the short name of the gateway of a connection, or null when there is no such connection.
        /// </summary>
        string GetGatewayName(string connectionName);

        /// <summary>
        /// Returns a connection as options of <paramref name="optionsType"/>, or null when there is no such connection.
        /// </summary>
        GatewayConnectionOptions GetConnection(string connectionName, Type optionsType, bool shouldGetCredential);

        /// <summary>
        /// Lists the names of all connections.
        /// </summary>
        IList<string> ListConnections();

        /// <summary>
        /// Completes when the stored connections change.
        /// </summary>
        Task WaitForChanged(CancellationToken cancellationToken);

        /// <summary>
        /// Returns the logging options for a connection.
        /// </summary>
        LogOptions GetLogOptions(string connectionName);

        /// <summary>
        /// Saves a new connection.
        /// </summary>
        void SaveConnection(GatewayConnectionOptions options);

        /// <summary>
        /// Replaces an existing connection.
        /// </summary>
        void UpdateConnection(GatewayConnectionOptions options);

        /// <summary>
        /// Deletes a connection.
        /// </summary>
        void DeleteConnection(string connectionName);
    }
}
