using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Binding;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using Keysight.Gateways.EggplantDefaults;
using Keysight.Gateways.Service;
using Microsoft.Extensions.Logging;

namespace Keysight.Gateways
{
    /// <summary>
    /// Maps the command line or <see cref="BindingContext"/> onto an instance
    /// of <see cref="IGatewaySettingsStore"/>.
    /// </summary>
    public class GatewaySettingsStoreBinder : BinderBase<IGatewaySettingsStore>
    {
        private readonly Option<string> settingsOption;
        private readonly Option<string> logOption;
        private readonly Option<LogLevel> logLevelOption;
        private readonly Option<SettingsStoreType> settingsStoreTypeOption;
        private readonly Option<bool> useEnvironmentOption;
        private readonly IFileSystem fileSystem;
        private readonly IList<Gateway> gateways;

        /// <summary>
        /// Initializes a new instance of the <see cref="GatewaySettingsStoreBinder"/> class.
        /// </summary>
        /// <param name="useEnvironmentOption">
        /// The configuration directory.
        /// </param>
        /// <param name="settingsStoreTypeOption">
        /// The settings store type.
        /// </param>
        /// <param name="settingsOption">
        /// The settings store.
        /// </param>
        /// <param name="logLevelOption">
        /// The minimum log level.
        /// </param>
        /// <param name="logOption">
        /// The logs directory.
        /// </param>
        /// <param name="fileSystem">
        /// The file system.
        /// </param>
        /// <param name="gateways">
        /// A repository of known gateways.
        /// </param>
        public GatewaySettingsStoreBinder(
            Option<bool> useEnvironmentOption,
            Option<SettingsStoreType> settingsStoreTypeOption,
            Option<string> settingsOption,
            Option<LogLevel> logLevelOption,
            Option<string> logOption,
            IFileSystem fileSystem,
            IList<Gateway> gateways)
        {
            this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            this.settingsOption = settingsOption ?? throw new ArgumentNullException(nameof(settingsOption));
            this.settingsStoreTypeOption = settingsStoreTypeOption ?? throw new ArgumentNullException(nameof(settingsStoreTypeOption));
            this.logOption = logOption ?? throw new ArgumentNullException(nameof(logOption));
            this.logLevelOption = logLevelOption ?? throw new ArgumentNullException(nameof(logLevelOption));
            this.useEnvironmentOption = useEnvironmentOption ?? throw new ArgumentNullException(nameof(useEnvironmentOption));
            this.gateways = gateways ?? throw new ArgumentNullException(nameof(gateways));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GatewaySettingsStoreBinder"/> class.
        /// </summary>
        /// <param name="useEnvironmentOption">
        /// The configuration directory.
        /// </param>
        /// <param name="settingsStoreTypeOption">
        /// The settings store type.
        /// </param>
        /// <param name="settingsOption">
        /// The settings store.
        /// </param>
        /// <param name="logLevelOption">
        /// The minimum log level.
        /// </param>
        /// <param name="logOption">
        /// The logs directory.
        /// </param>
        /// <param name="gateways">
        /// A repository of known gateways.
        /// </param>
        protected GatewaySettingsStoreBinder(
            Option<bool> useEnvironmentOption,
            Option<SettingsStoreType> settingsStoreTypeOption,
            Option<string> settingsOption,
            Option<LogLevel> logLevelOption,
            Option<string> logOption,
            IList<Gateway> gateways)
            : this(useEnvironmentOption, settingsStoreTypeOption, settingsOption, logLevelOption, logOption, new FileSystem(), gateways)
        {
        }

        /// <summary>
        /// Throws on a null binding context. Otherwise it always returns a store and never returns
        /// null.
        /// </summary>
        protected override IGatewaySettingsStore GetBoundValue(BindingContext bindingContext)
        {
            ArgumentNullException.ThrowIfNull(bindingContext);

            // The lookup order is the command-line option, then EPGW_SETTINGS, then the current
            // directory. The logs directory below defaults to a "Logs" folder under whichever one
            // wins.
            var configurationDir = bindingContext.ParseResult.GetValueForOption(this.settingsOption) ??
                Environment.GetEnvironmentVariable("EPGW_SETTINGS") ??
                Environment.CurrentDirectory;

            var settingsStoreType = bindingContext.ParseResult.GetValueForOption(this.settingsStoreTypeOption);

            // With neither --log nor EPGW_LOGS set and a settings directory of /srv/epgw, logs go
            // to /srv/epgw/Logs.
            var logsDir = bindingContext.ParseResult.GetValueForOption(this.logOption) ??
                Environment.GetEnvironmentVariable("EPGW_LOGS") ??
                Path.Combine(configurationDir, "Logs");

            var logLevel = bindingContext.ParseResult.GetValueForOption(this.logLevelOption);

            var options = new GatewaySettingsStoreOptions()
            {
                ConfigurationDirectory = configurationDir,
                LogOptions =
                {
                    LogDirectory = logsDir,
                    LogLevel = logLevel,
                },
            };

            // The check looks at the raw tokens rather than the parsed bool value. Any appearance
            // of one of the option's aliases therefore selects the environment store, even if a
            // false value follows it. This check runs before the store type is considered, so it
            // overrides the store type.
            if (bindingContext.ParseResult.Tokens.Any(t => useEnvironmentOption.Aliases.Any(a => a == t.Value)))
            {
                return new EnvironmentGatewaySettingsStore(options);
            }

            // The Studio store builds its own logger factory with the event logger turned on. The
            // factory goes to the store along with the loggers created from it.
            if (settingsStoreType == SettingsStoreType.Studio)
            {
                var loggerFactory = LoggerFactory.Create(options.LogOptions.GetLoggingBuilder(enableEventLogger: true));
                var eggplantEnvironment = new EggplantEnvironment(
                    this.fileSystem,
                    loggerFactory.CreateLogger<EggplantEnvironment>());

                return new StudioSettingsStore(
                    options,
                    eggplantEnvironment,
                    new EggplantDefaultsReader(
                            eggplantEnvironment,
                            this.fileSystem,
                            loggerFactory.CreateLogger<EggplantDefaultsReader>()),
                    loggerFactory.CreateLogger<StudioSettingsStore>(),
                    loggerFactory);
            }
            else
            {
                // Any store type other than Studio uses the file-based store together with the
                // list of known gateways.
                return new GatewaySettingsStore(
                    options,
                    this.fileSystem,
                    this.gateways);
            }
        }
    }
}
