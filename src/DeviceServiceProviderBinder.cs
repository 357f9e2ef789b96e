using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.IO;
using System.IO.Abstractions;
using Kaponata.iOS.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quamotion.iOS.Instruments;
using ValeriaActivatorFactory = Quamotion.iOS.ScreenMirror.ValeriaActivatorFactory;

namespace Keysight.Gateways
{
    /// <summary>
    /// Binds options to an instance of <see cref="DeviceServiceProvider"/>.
    /// </summary>
    public class DeviceServiceProviderBinder : BinderBase<DeviceServiceProvider>
    {
        private readonly Option<string> settingsOption;
        private readonly Option<string> logOption;
        private readonly Option<LogLevel> logLevelOption;
        private readonly bool h264;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceServiceProviderBinder"/> class.
        /// </summary>
        /// <param name="settingsOption">
        /// The location of the gateway configuration directory.
        /// </param>
        /// <param name="logOption">
        /// The location of the gateway log directory.
        /// </param>
        /// <param name="logLevelOption">
        /// The log level of the gateway.
        /// </param>
        /// <param name="h264">
        /// Whether to set up support for H.264 video.
        /// </param>
        public DeviceServiceProviderBinder(Option<string> settingsOption, Option<string> logOption, Option<LogLevel> logLevelOption, bool h264 = false)
        {
            this.logOption = logOption ?? throw new ArgumentNullException(nameof(logOption));
            this.logLevelOption = logLevelOption ?? throw new ArgumentNullException(nameof(logLevelOption));
            this.settingsOption = settingsOption ?? throw new ArgumentNullException(nameof(settingsOption));
            this.h264 = h264;
        }

        /// <summary>
        /// Binds all command line arguments to an instance of <see cref="DeviceServiceProvider"/>.
        /// </summary>
        /// <param name="bindingContext">
        /// The binding context.
        /// </param>
        /// <returns>
        /// An instance of <see cref="DeviceServiceProvider"/>.
        /// </returns>
        protected override DeviceServiceProvider GetBoundValue(BindingContext bindingContext)
        {
            _ = bindingContext ?? throw new ArgumentNullException(nameof(bindingContext));

            // Resolution order is option, then EPGW_SETTINGS, then the working directory; with
            // none set, running from C:\work uses C:\work.
            string settingsFolder = bindingContext.ParseResult.GetValueForOption(this.settingsOption) ?? Environment.GetEnvironmentVariable("EPGW_SETTINGS") ?? Environment.CurrentDirectory;
            // The log folder follows the same order but falls back to a Logs folder inside the
            // resolved settings folder, for example C:\work\Logs.
            string logFolder = bindingContext.ParseResult.GetValueForOption(this.logOption) ?? Environment.GetEnvironmentVariable("EPGW_LOGS") ?? Path.Combine(settingsFolder, "Logs");
            LogLevel logLevel = bindingContext.ParseResult.GetValueForOption(this.logLevelOption);

            GatewaySettingsStoreOptions gatewaySettingsStoreOptions = new GatewaySettingsStoreOptions { ConfigurationDirectory = settingsFolder };
            gatewaySettingsStoreOptions.LogOptions.LogDirectory = logFolder;
            gatewaySettingsStoreOptions.LogOptions.LogLevel = logLevel;

            ServiceCollection serviceCollection = new ServiceCollection();
            // A real file system is registered first so services added later, such as the Linux
            // computer identifier, can resolve IFileSystem.
            serviceCollection.AddSingleton<IFileSystem>(new FileSystem());
            serviceCollection.AddAppleServices();
            serviceCollection.AddInstruments();
            // H.264 support is registered only when the binder was constructed with h264 set;
            // otherwise those services are absent from the container.
            if (this.h264)
            {
                ValeriaActivatorFactory.UseValeria(serviceCollection);
            }

            // Logging is added last so it uses the directory and level taken from the options
            // above.
            serviceCollection.AddLogging(gatewaySettingsStoreOptions.LogOptions.GetLoggingBuilder(true));
            // A new service provider is built on every bind, so singletons are not shared between
            // separate invocations.
            return new DeviceServiceProvider(serviceCollection.BuildServiceProvider());
        }
    }
}
