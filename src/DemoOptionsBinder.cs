using System;
using System.CommandLine;
using System.CommandLine.Binding;
using Kaponata.TurboJpeg;
using Keysight.Gateways.Demo;

namespace Keysight.Gateways
{
    /// <summary>
    /// Binds options to an instance of <see cref="Keysight.Gateways.Demo.DemoOptions"/>.
    /// </summary>
    public class DemoOptionsBinder : GatewayConnectionOptionsBinder<DemoOptions>
    {
        private readonly Option<string> traceFileNameOption;
        private readonly Option<int> connectDelayOption;
        private readonly Option<int> disconnectDelayOption;
        private readonly Option<int> killAppDelayOption;
        private readonly Option<int> launchAppDelayOption;

        /// <summary>
        /// Initializes a new instance of the <see cref="DemoOptionsBinder"/> class.
        /// </summary>
        /// <param name="connectionNameOption">
        /// The name of the connection to use.
        /// </param>
        /// <param name="subsamplingOption">
        /// The subsampling mode to use, which controls the image quality.
        /// </param>
        /// <param name="traceFileNameOption">
        /// The file name of the trace.
        /// </param>
        /// <param name="connectDelayOption">
        /// The delay in seconds before the gateway indicates that the app is connected.
        /// </param>
        /// <param name="disconnectDelayOption">
        /// The delay in seconds before the gateway indicates that the app is disconnected.
        /// </param>
        /// <param name="launchAppDelayOption">
        /// The delay before the gateway indicates that the app is launched.
        /// </param>
        /// <param name="killAppDelayOption">
        /// The delay before the gateway indicates that the app is killed.
        /// </param>
        public DemoOptionsBinder(Option<string> connectionNameOption, Option<TJSubsamplingOption> subsamplingOption, Option<string> traceFileNameOption, Option<int> connectDelayOption, Option<int> disconnectDelayOption, Option<int> launchAppDelayOption, Option<int> killAppDelayOption)
            : base("demo", connectionNameOption, subsamplingOption)
        {
            // All five demo options are required at construction, so a missing option fails early
            // rather than when a command is bound.
            this.traceFileNameOption = traceFileNameOption ?? throw new ArgumentNullException(nameof(traceFileNameOption));
            this.connectDelayOption = connectDelayOption ?? throw new ArgumentNullException(nameof(connectDelayOption));
            this.disconnectDelayOption = disconnectDelayOption ?? throw new ArgumentNullException(nameof(disconnectDelayOption));
            this.launchAppDelayOption = launchAppDelayOption ?? throw new ArgumentNullException(nameof(launchAppDelayOption));
            this.killAppDelayOption = killAppDelayOption ?? throw new ArgumentNullException(nameof(killAppDelayOption));
        }

        /// <summary>
        /// Binds all command line arguments to an instance of <see cref="Keysight.Gateways.Demo.DemoOptions"/>.
        /// </summary>
        /// <param name="bindingContext">
        /// The binding context.
        /// </param>
        /// <returns>
        /// An instance of <see cref="Keysight.Gateways.Demo.DemoOptions"/>.
        /// </returns>
        protected override DemoOptions GetBoundValue(BindingContext bindingContext)
        {
            _ = bindingContext ?? throw new ArgumentNullException(nameof(bindingContext));

            // Options that were not given on the command line bind to their defaults, for example
            // 0 seconds of delay unless the option declares another default.
            var options = new DemoOptions
            {
                TraceFileName = bindingContext.ParseResult.GetValueForOption(this.traceFileNameOption),
                ConnectDelay = bindingContext.ParseResult.GetValueForOption(this.connectDelayOption),
                DisconnectDelay = bindingContext.ParseResult.GetValueForOption(this.disconnectDelayOption),
                KillAppDelay = bindingContext.ParseResult.GetValueForOption(this.killAppDelayOption),
                LaunchAppDelay = bindingContext.ParseResult.GetValueForOption(this.launchAppDelayOption),
            };

            // The shared connection settings are filled in after the demo-specific ones, on the
            // same instance that is then returned.
            this.InitializeConnectionOptions(bindingContext, options);

            return options;
        }
    }
}
