/*
 * Stores each connection as an indented JSON file, named after the connection with a .json
 * extension, in the configured directory, with enums written as strings. Every path goes through
 * GetPath, which validates the name, and every read goes through Read, which yields null rather
 * than throwing for a missing or unparsable file; GetGatewayName, GetConnection and
 * ListConnections build on it. SaveConnection and UpdateConnection differ only in needing the file
 * to be absent or present before Write, which also requires the gateway to be one of the known
 * gateways. WaitForChanged lets callers await the next change to any JSON file in that directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Keysight.Gateways.Service;

namespace Keysight.Gateways
{
    /// <summary>
    /// Keeps each connection as a JSON file, named after the connection, in the settings directory.
    /// </summary>
    public class GatewaySettingsStore : IGatewaySettingsStore
    {
        /// <summary>
        /// The same options serve writing and deserializing, so enum members round-trip as their
        /// names rather than as numbers.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions()
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() },
        };

        private readonly IFileSystem fileSystem;
        private readonly IList<Gateway> gateways;

        /// <summary>
        /// Initializes a new instance of the <see cref="GatewaySettingsStore"/> class.
        /// </summary>
        public GatewaySettingsStore(GatewaySettingsStoreOptions options, IFileSystem fileSystem, IList<Gateway> gateways)
        {
            this.GatewaySettingsStoreOptions = options ?? throw new ArgumentNullException(nameof(options));
            this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            this.gateways = gateways ?? throw new ArgumentNullException(nameof(gateways));
        }

        /// <inheritdoc/>
        public GatewaySettingsStoreOptions GatewaySettingsStoreOptions { get; }

        /// <inheritdoc/>
        public string GetGatewayName(string connectionName)
        {
            // Only the raw GatewayName property is read, so this works before the options type is
            // known; null means no file, unparsable JSON, a non-object root or no such property.
            return this.Read(connectionName)?[nameof(GatewayConnectionOptions.GatewayName)]?.GetValue<string>();
        }

        /// <inheritdoc/>
        public GatewayConnectionOptions GetConnection(string connectionName, Type optionsType, bool shouldGetCredential)
        {
            ArgumentNullException.ThrowIfNull(optionsType);
            // The JSON is deserialized as the gateway's options type; a type that is not a
            // GatewayConnectionOptions comes back as null through the as cast.
            return this.Read(connectionName)?.Deserialize(optionsType, SerializerOptions) as GatewayConnectionOptions;
        }

        /// <inheritdoc/>
        public IList<string> ListConnections()
        {
            // A settings directory that does not exist yet means no connections rather than an
            // error.
            if (!this.fileSystem.Directory.Exists(this.GatewaySettingsStoreOptions.ConfigurationDirectory))
            {
                return new List<string>();
            }

            // JSON files without a GatewayName are left out, and names sort ordinally, so "B"
            // comes before "a".
            return this.fileSystem.Directory.GetFiles(this.GatewaySettingsStoreOptions.ConfigurationDirectory, "*.json")
                .Select(f => this.fileSystem.Path.GetFileNameWithoutExtension(f))
                .Where(n => this.GetGatewayName(n) is not null)
                .Order(StringComparer.Ordinal)
                .ToList();
        }

        /// <inheritdoc/>
        public Task WaitForChanged(CancellationToken cancellationToken)
        {
            // Continuations run asynchronously, so awaiting code does not run on the watcher's
            // event thread or inside the cancellation callback.
            var changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Each call creates its own watcher, and TrySetResult lets the first Changed, Created,
            // Deleted or Renamed event of a .json file complete the task while later events change
            // nothing.
            var watcher = this.fileSystem.FileSystemWatcher.New(this.GatewaySettingsStoreOptions.ConfigurationDirectory, "*.json");
            FileSystemEventHandler handler = (sender, e) => changed.TrySetResult();
            watcher.Changed += handler;
            watcher.Created += handler;
            watcher.Deleted += handler;
            // Renamed takes a RenamedEventHandler, so it cannot share the handler above and gets
            // its own lambda.
            watcher.Renamed += (sender, e) => changed.TrySetResult();
            watcher.EnableRaisingEvents = true;
            // Cancelling the token ends the wait as a cancelled task.
            var registration = cancellationToken.Register(() => changed.TrySetCanceled(cancellationToken));

            // The continuation disposes the registration and the watcher whatever the outcome, and
            // Unwrap returns the original task, so callers see its completion or cancellation
            // unchanged.
            return changed.Task.ContinueWith(
                task =>
                {
                    registration.Dispose();
                    watcher.Dispose();
                    return task;
                },
                TaskScheduler.Default).Unwrap();
        }

        /// <inheritdoc/>
        public LogOptions GetLogOptions(string connectionName) => this.GatewaySettingsStoreOptions.LogOptions;

        /// <inheritdoc/>
        public void SaveConnection(GatewayConnectionOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);

            // SaveConnection never overwrites: an existing file throws, and UpdateConnection is
            // the path for replacing one.
            if (this.fileSystem.File.Exists(this.GetPath(options.ConnectionName)))
            {
                throw new InvalidOperationException($"A connection named '{options.ConnectionName}' already exists.");
            }

            this.Write(options);
        }

        /// <inheritdoc/>
        public void UpdateConnection(GatewayConnectionOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);

            if (!this.fileSystem.File.Exists(this.GetPath(options.ConnectionName)))
            {
                throw new NotFoundException($"The connection '{options.ConnectionName}' does not exist.");
            }

            this.Write(options);
        }

        /// <inheritdoc/>
        public void DeleteConnection(string connectionName)
        {
            var path = this.GetPath(connectionName);

            if (!this.fileSystem.File.Exists(path))
            {
                throw new NotFoundException($"The connection '{connectionName}' does not exist.");
            }

            this.fileSystem.File.Delete(path);
        }

        private void Write(GatewayConnectionOptions options)
        {
            // A connection can be written only for a gateway in the list, matched
            // case-insensitively as in GatewayOperations.GetConnection.
            if (!this.gateways.Any(g => string.Equals(g.ShortName, options.GatewayName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException($"The gateway '{options.GatewayName}' is not available on this platform.");
            }

            // CreateDirectory leaves an existing directory as it is, so the first save also
            // creates the settings directory.
            this.fileSystem.Directory.CreateDirectory(this.GatewaySettingsStoreOptions.ConfigurationDirectory);
            // Serializing with the runtime type writes the gateway-specific properties of the
            // subclass, not only those of GatewayConnectionOptions.
            this.fileSystem.File.WriteAllText(this.GetPath(options.ConnectionName), JsonSerializer.Serialize(options, options.GetType(), SerializerOptions));
        }

        private JsonObject? Read(string connectionName)
        {
            var path = this.GetPath(connectionName);

            if (!this.fileSystem.File.Exists(path))
            {
                return null;
            }

            try
            {
                // Only JsonException is caught, so read errors from the file system still
                // propagate, and a valid JSON array or value at the root becomes null through the
                // cast.
                return JsonNode.Parse(this.fileSystem.File.ReadAllText(path)) as JsonObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private string GetPath(string connectionName)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(connectionName);

            // Names with a character invalid in file names, such as "lab/pc", and names starting
            // with '.', such as "..", are refused; "office pc" maps to "office pc.json".
            if (connectionName.IndexOfAny(this.fileSystem.Path.GetInvalidFileNameChars()) >= 0 || connectionName.StartsWith('.'))
            {
                throw new ArgumentException($"'{connectionName}' is not a valid connection name.", nameof(connectionName));
            }

            return this.fileSystem.Path.Combine(this.GatewaySettingsStoreOptions.ConfigurationDirectory, connectionName + ".json");
        }
    }
}
