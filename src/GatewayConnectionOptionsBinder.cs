/*
 * Copies shared gateway connection settings from a parsed command line onto an options object: the
 * gateway name fixed at construction, the connection name option's value, and the JPEG subsampling
 * option wrapped in fresh JPEG parameters.
 */
using System;
using System.CommandLine;
using System.CommandLine.Binding;
using Kaponata.TurboJpeg;
using Keysight.Vnc.Encodings;

namespace Keysight.Gateways
{
    /// <summary>
    /// A command line binder that can be used to bind properties of <see cref="GatewayConnectionOptions"/>.
    /// </summary>
    public abstract class GatewayConnectionOptionsBinder<T> : BinderBase<T>
        where T : GatewayConnectionOptions
    {
        /// <summary>
        /// Set once per binder instance, so every options object initialized by this binder
        /// receives the same gateway name.
        /// </summary>
        private readonly string gatewayName;
        private readonly Option<string> nameOption;
        private readonly Option<TJSubsamplingOption> subsamplingOption;

        public GatewayConnectionOptionsBinder(string gatewayName, Option<string> nameOption, Option<TJSubsamplingOption> subsamplingOption)
        {
            this.gatewayName = gatewayName;
            this.nameOption = nameOption;
            this.subsamplingOption = subsamplingOption;
        }

        public void InitializeConnectionOptions(BindingContext bindingContext, GatewayConnectionOptions options)
        {
            // Both arguments are checked before any property is written, so a null argument leaves
            // the options unchanged.
            ArgumentNullException.ThrowIfNull(options);
            ArgumentNullException.ThrowIfNull(bindingContext);

            options.GatewayName = this.gatewayName;
            options.ConnectionName = bindingContext.ParseResult.GetValueForOption<string>(this.nameOption);
            // Replaces any existing JpegParameters object, so settings previously held on it are
            // discarded and only Subsampling is set from the command line.
            options.JpegParameters = new JpegParameters()
            {
                Subsampling = bindingContext.ParseResult.GetValueForOption(this.subsamplingOption)
            };
        }
    }
}
