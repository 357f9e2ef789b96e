/*
 * Turns parsed command-line values into VncSutOptions. The address and password are read from
 * their own options, and the remaining connection settings are filled in by the base class from
 * the connection-name and subsampling options given to it.
 */
using System;
using System.CommandLine;
using System.CommandLine.Binding;
using Keysight.Gateways.VncSut;
using Kaponata.TurboJpeg;

namespace Keysight.Gateways
{
    /// <summary>
    /// Binds the command line options for the VNC SUT Gateway.
    /// </summary>
    public class VncSutOptionsBinder : GatewayConnectionOptionsBinder<VncSutOptions>
    {
        private readonly Option<string> addressOption;
        private readonly Option<string> passwordOption;

        public VncSutOptionsBinder(
            Option<string> connectionNameOption,
            Option<TJSubsamplingOption> subsamplingOption,
            Option<string> addressOption,
            Option<string> passwordOption)
            : base("vnc", connectionNameOption, subsamplingOption)
        {
            this.addressOption = addressOption ?? throw new ArgumentNullException(nameof(addressOption));
            this.passwordOption = passwordOption ?? throw new ArgumentNullException(nameof(passwordOption));
        }

        /// <summary>
        /// The address and password are set first, and then InitializeConnectionOptions fills in
        /// the shared settings on the same instance before it is returned.
        /// </summary>
        protected override VncSutOptions GetBoundValue(BindingContext bindingContext)
        {
            ArgumentNullException.ThrowIfNull(bindingContext, nameof(bindingContext));

            var options = new VncSutOptions()
            {
                Address = bindingContext.ParseResult.GetValueForOption(this.addressOption),
                Password = bindingContext.ParseResult.GetValueForOption(this.passwordOption),
            };

            this.InitializeConnectionOptions(bindingContext, options);
            return options;
        }
    }
}
