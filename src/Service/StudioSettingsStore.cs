using Claunia.PropertyList;
using Kaponata.iOS;
using Keysight.Gateways.EggplantDefaults;
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Keysight.Gateways.Service
{
    /// <summary>
    /// Exposes the gateway settings which are stored by the Eggplant Studio application.
    /// </summary>
    public class StudioSettingsStore : IGatewaySettingsStore, IDisposable
    {
        private readonly ILogger<StudioSettingsStore> logger;
        private readonly ILoggerFactory loggerFactory;
        private readonly EggplantEnvironment eggplantEnvironment;
        private readonly EggplantDefaultsReader eggplantDefaults;
        private readonly System.IO.Abstractions.IFileSystemWatcher watcher;
        /// <summary>
        /// Auto-reset, so a burst of file events wakes only one waiter and the signal clears once
        /// consumed; changes made before anyone waits are kept as one pending signal.
        /// </summary>
        private readonly AutoResetEvent onChange = new AutoResetEvent(false);
        /// <summary>
        /// As of Eggplant Studio version 22.3.1, we need to return connection options from the GetConnection method
        /// even for a tutorial connection, i.e. which isn’t persisted into the defaults .plist file but is in-memory only
        /// in Eggplant Studio. Therefore, we here store some connectionoptions defined in here for the default tutorial SUT
        /// to be used when the connectionName passed in to GetConnection has the same connectionName
        /// guid value as the tutorial SUT connection.
        /// </summary>
        private readonly GatewayConnectionOptions defaultTutorialSut = new GatewayConnectionOptions()
        {
            ConnectionDisplayName = "Default tutorialSUT",
            ConnectionName = "70e4cc8f-ec76-4b0b-86e0-604eef8f4895",
            GatewayName = "tutorial",
            IsValid = true
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="StudioSettingsStore" /> class.
        /// </summary>
        /// <param name="options">Options controlling the behavior of the <see cref="IGatewaySettingsStore"/> implementation.</param>
        public StudioSettingsStore(GatewaySettingsStoreOptions options, 
            EggplantEnvironment eggplantEnvironment, 
            EggplantDefaultsReader eggplantDefaults,
            ILogger<StudioSettingsStore> logger,
            ILoggerFactory loggerFactory)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.eggplantEnvironment = eggplantEnvironment ?? throw new ArgumentNullException(nameof(eggplantEnvironment));
            this.GatewaySettingsStoreOptions = options ?? throw new ArgumentNullException(nameof(options));
            this.loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            this.eggplantDefaults = eggplantDefaults ?? throw new ArgumentNullException(nameof(eggplantDefaults));

            if (options.UseWatcher)
            {
                this.watcher = this.eggplantDefaults.CreateWatcher();
                // Every kind of change to the defaults folder just signals; callers re-read the
                // settings rather than inspect the event.
                this.watcher.Changed += (sender, e) => onChange.Set();
                this.watcher.Created += (sender, e) => onChange.Set();
                this.watcher.Deleted += (sender, e) => onChange.Set();
                this.watcher.Renamed += (sender, e) => onChange.Set();
                this.watcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StudioSettingsStore" /> class.
        /// </summary>
        public StudioSettingsStore()
        {
        }

        /// <summary>
        /// Gets the <see cref="GatewaySettingsStoreOptions" />
        /// which control the behavior of the
        /// <see cref="IGatewaySettingsStore" />
        /// implementation.
        /// </summary>
        public virtual GatewaySettingsStoreOptions GatewaySettingsStoreOptions { get; }

        /// <summary>
        /// Retrieves the gateway associated with the specified connectionName.
        /// </summary>
        /// <param name="connectionName">The name of connection of interest.</param>
        /// <returns>The gateway name if found. <c>null</c> otherwise.</returns>
        public string GetGatewayName(string connectionName)
        {
            // The tutorial connection is never in the defaults file, so it is answered from memory
            // before any file lookup.
            if (connectionName == this.defaultTutorialSut.ConnectionName)
            {
                return this.defaultTutorialSut.GatewayName;
            }

            // SingleOrDefault throws if the same connection id appears more than once across both
            // lists.
            return this.ListStudioConnections().SingleOrDefault(c => string.Equals(c.ConnectionId, connectionName))?.GatewayName;
        }

        /// <summary>
        /// Retrieves the connection options information for the specified named connection.
        /// </summary>
        /// <param name="connectionName">The name of connection of interest.</param>
        /// <param name="optionsType">The types of connection options to retreive. Specific gateways (e.g. <see cref="VncGateway"/>)
        /// understand richer connection options than the <see cref="GatewayConnectionOptions" /> type.</param>
        /// <param name="shouldGetCredential">Indicates whether the plain text credential should be retrieved from storage.</param>
        /// <returns>The matching <see cref="GatewayConnectionOptions" /> if found. <c>null</c> otherwise.</returns>
        public GatewayConnectionOptions GetConnection(string connectionName, Type optionsType, bool shouldGetCredential)
        {
            if (connectionName == this.defaultTutorialSut.ConnectionName)
            {
                return this.defaultTutorialSut;
            }

            // Enumerates both lists lazily, so the defaults file is read (or re-read if dirty) on
            // each call.
            var studioConnection = this.ListStudioConnections().SingleOrDefault(c => string.Equals(c.ConnectionId, connectionName));

            return studioConnection?.GetGatewayConnectionOptions(shouldGetCredential);
        }

        public virtual LogLevel GetStudioLogLevel()
        {
            // Matching ignores case, so "debug" and "Debug" both map to LogLevel.Debug.
            var logLevels = new Dictionary<string, LogLevel>(StringComparer.InvariantCultureIgnoreCase)
            {
                { "ERROR", LogLevel.Error },
                { "WARNING", LogLevel.Warning },
                { "INFO", LogLevel.Information },
                { "DEBUG", LogLevel.Debug },
                { "TRACE", LogLevel.Trace }
            };

            string key = this.eggplantDefaults.LogLevel;
            // A missing or unrecognised level falls back to Information rather than failing.
            if (key != null && logLevels.ContainsKey(key))
            {
                return logLevels[key];
            }

            logger.LogInformation("Using log level infomation as no Eggplant Studio log level information was found.");

            return LogLevel.Information;
        }

        /// <summary>
        /// Retrieves the list of standard_VNC connection names which exist in Studio.
        /// </summary>
        /// <returns>The list of standard_VNC connection names that exist in Studio.</returns>
        public IList<string> ListConnections()
        {
            // The tutorial id is always appended last, even when the defaults file is missing or
            // empty.
            var connectionList = this.ListStudioConnections().ToList().Select(c => c.ConnectionId).ToList();
            connectionList.Add(defaultTutorialSut.ConnectionName);
            return connectionList;
        }

        /// <summary>
        /// Waits for the settings store to change.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A <see cref="System.Threading.Tasks.Task">Task</see> tracking the completion of the operation.</returns>
        public Task WaitForChanged(CancellationToken cancellationToken)
        {
            // Timeout -1 waits indefinitely; only a change signal or the token ends the wait.
            return this.onChange.ToTask(-1, cancellationToken);
        }

        /// <summary>
        /// Retrieves the list of <see cref="StudioConnection" />s which exist in Studio.
        /// </summary>
        /// <returns>The list of <see cref="StudioConnection" />s that exist in Studio.</returns>
        public IEnumerable<StudioConnection> ListStudioConnections()
        {
            // Add all the connections from the known list of VNCs
            foreach (var connection in this.ListStudioConnections(KnownVncList))
            {
                yield return connection;
            }

            // Add all the connections from the known list of PCSVNCs
            foreach (var connection in this.ListStudioConnections(PCSVncList))
            {
                yield return connection;
            }

            yield break;
        }

        /// <summary>
        /// Returns nothing when the key is absent or not an array; entries that are not
        /// dictionaries or are flagged temporary are skipped with a warning.
        /// </summary>
        public IEnumerable<StudioConnection> ListStudioConnections(string key)
        {
            var connections = this.eggplantDefaults.GetConnections(key);
            if (connections != null)
            {
                foreach (var item in connections)
                {
                    if (item is not NSDictionary dictionary || dictionary.GetBoolean("temporary", false) == true)
                    {
                        this.logger.LogWarning("Invalid connection, found a connection entry which is not a dictionary.");
                    }
                    else
                    {
                        // A credential store is resolved for each connection, so a change to the
                        // secure-storage setting applies on the next listing.
                        yield return new StudioConnection(dictionary, this.eggplantDefaults.Content, this.GetCredentialStore(), this.loggerFactory.CreateLogger<StudioConnection>());
                    }
                }
            }
        }

        public void Dispose()
        {
            // TrySetResult lets a second Dispose pass, as the dispose pattern permits.
            this.taskCompletionSource.TrySetResult();
            this.watcher?.Dispose();
            this.onChange.Dispose();
            // The reader passed in is disposed here, so this store owns its lifetime.
            this.eggplantDefaults.Dispose();
        }

        /// <summary>
        /// Retrieves the log options associated with connectionName.
        /// </summary>
        /// <param name="connectionName">The name of connection of interest.</param>
        /// <returns>The <see cref="LogOptions" /> of this connection.</returns>
        public LogOptions GetLogOptions(string connectionName)
        {
            // The log level comes from the shared Studio setting; connectionName does not affect
            // the result.
            var logLevel = this.GetStudioLogLevel();

            return new LogOptions()
            {
                LogDirectory = this.GatewaySettingsStoreOptions?.LogOptions?.LogDirectory,
                LogLevel = logLevel
            };
        }

        /// <summary>
        /// Returns the correct credential store based on the environment.
        /// </summary>
        /// <returns>An <see cref="ICredentialStore"/> implementations based on platform.</returns>
        public virtual ICredentialStore GetCredentialStore()
        {
            return GetCredentialStore(eggplantEnvironment.OSDescription, eggplantDefaults.UseOSCredentialStore, eggplantEnvironment.IsEncryptionEnabled);
        }

        /// <summary>
        /// Returns the correct credential store based on the environment.
        /// </summary>
        /// <param name="osDescription">The current operating system.</param>
        /// <param name="useCredentialStore">Whether to use Credential Store or not.</param>
        /// <param name="isEncryptionEnabled">Whether to use encryption or not.</param>
        /// <returns>An <see cref="ICredentialStore"/> implementations based on platform.</returns>
        public virtual ICredentialStore GetCredentialStore(string osDescription, bool useCredentialStore, bool isEncryptionEnabled = false)
        {
            // With secure storage on, only "Windows" and "macOS" give a store; any other OS
            // description returns null.
            if (useCredentialStore)
            {
                switch (osDescription)
                {
                    case "Windows":
                        return new WindowsCredentialStore();

                    case "macOS":
                        return new MacCredentialStore();
                }
            }
            else
            {
                return isEncryptionEnabled ? new EncryptionCredentialStore() : new ObfuscationCredentialStore();
            }
            // Callers must cope with null here, for example on an unlisted OS.
            return null;
        }

        public void SaveConnection(GatewayConnectionOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);
            var connection = options.GetStudioConnection(this.GetCredentialStore());
            // The connection is appended without a duplicate check, so saving the same id twice
            // leaves two entries.
            this.eggplantDefaults.SaveConnection(GetConnectionKey(options.GatewayName), connection);
        }

        public string GetConnectionKey(string gatewayName)
        {
            // Names are compared ignoring case; any gateway not in this set goes to the pcs list.
            var knownVNCGateways = new List<string> { "single-system", "Android", "ios", "sauce-device", "sauce-browser", "citrix", "rdp", "tutorial", "demo", "vnc" };
            var isKnownGateway = knownVNCGateways.Contains(gatewayName, StringComparer.InvariantCultureIgnoreCase);

            return isKnownGateway ? KnownVncList : PCSVncList;
        }

        public void UpdateConnection(GatewayConnectionOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);

            if (options.ConnectionName == this.defaultTutorialSut.ConnectionName)
            {
                logger.LogWarning("Unable to modify the default tutorial connection.");
                throw new InvalidOperationException("Unable to modify the default tutorial connection.");
            }

            // The key comes from the new gateway name, so moving a connection to a gateway in the
            // other list fails with NotFound.
            this.eggplantDefaults.UpdateConnection(this.GetConnectionKey(options.GatewayName), options.ConnectionName, options.GetStudioConnection(this.GetCredentialStore()));
        }

        public void DeleteConnection(string connectionName)
        {
            ArgumentNullException.ThrowIfNull(connectionName);

            if (connectionName == this.defaultTutorialSut.ConnectionName)
            {
                logger.LogWarning("Unable to delete the default tutorial connection.");
                throw new InvalidOperationException($"Unable to delete the default tutorial connection.");
            }

            // The pcs list is tried only if the known list had no match; a connection is removed
            // from at most one list.
            if (this.eggplantDefaults.DeleteConnection(KnownVncList, connectionName) == null && this.eggplantDefaults.DeleteConnection(PCSVncList, connectionName) == null)
            {
                logger.LogWarning($"Connection with id:{connectionName} not found in Eggplant defaults file");
                throw new NotFoundException("Connection not found in Eggplant defaults file");
            }
        }

        private readonly TaskCompletionSource taskCompletionSource = new TaskCompletionSource();
        private const string KnownVncList = "knownVNCList";
        private const string PCSVncList = "pcsVNCList";
    }
}
