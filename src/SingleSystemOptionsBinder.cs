namespace Keysight.Gateways
{
    using System;
    using System.CommandLine;
    using System.CommandLine.Binding;
    using System.CommandLine.Parsing;
    using Keysight.Gateways.SingleSystem;
    using Kaponata.TurboJpeg;

    /// <summary>
    /// Turns command line options into a <see cref="SingleSystemOptions"/>.
    /// </summary>
    /// <param name="connectionNameOption">
    /// A command line option which indicates the name of the connection to the Eggplant server.
    /// </param>
    /// <param name="subsamplingOption">
    /// A command line option which indicates the method to use to perform chroma subsampling
    /// when JPEG compressing display frames.
    /// </param>
    /// <param name="userNameOption">
    /// A command line option which provides the username to use to log in to the Microsoft Windows system.
    /// </param>
    /// <param name="passwordOption">
    /// A command line option which provides the password to use to log in to the Microsoft Windows system.
    /// </param>
    /// <param name="resolutionOption">
    /// A command line option which provides the resolution (width x height) to use to connect to the Microsoft Windows system.
    /// </param>
    /// <param name="domainOption">
    /// A command line option which provides the domain (typically an Active Directory domain) to use to connect to the Microsoft Windows system.
    /// </param>
    /// <param name="scaleOption">
    /// A command line option which provides the scale (percentage) to use to connect to the Microsoft Windows system.
    /// </param>
    public class SingleSystemOptionsBinder(Option<string> connectionNameOption, Option<TJSubsamplingOption> subsamplingOption, Option<string> userNameOption, Option<string> passwordOption, Option<string> resolutionOption, Option<string> domainOption, Option<int> scaleOption) : GatewayConnectionOptionsBinder<SingleSystemOptions>("single-system", connectionNameOption, subsamplingOption)
    {
        /// <summary>
        /// Each option is checked for null here, so GetBoundValue can read all five without
        /// guarding; a null argument fails at construction time instead of during parsing.
        /// </summary>
        private readonly Option<string> userNameOption = userNameOption ?? throw new ArgumentNullException(nameof(userNameOption));
        private readonly Option<string> passwordOption = passwordOption ?? throw new ArgumentNullException(nameof(passwordOption));
        private readonly Option<string> resolutionOption = resolutionOption ?? throw new ArgumentNullException(nameof(resolutionOption));
        private readonly Option<string> domainOption = domainOption ?? throw new ArgumentNullException(nameof(domainOption));
        private readonly Option<int> scaleOption = scaleOption ?? throw new ArgumentNullException(nameof(scaleOption));

        /// <inheritdoc/>
        protected override SingleSystemOptions GetBoundValue(BindingContext bindingContext)
        {
            ArgumentNullException.ThrowIfNull(bindingContext);

            // Options that were not given on the command line come back as their defaults, so
            // Username, Password, Resolution and Domain can be null and Scale can be zero.
            var options = new SingleSystemOptions()
            {
                Username = bindingContext.ParseResult.GetValueForOption(this.userNameOption),
                Password = bindingContext.ParseResult.GetValueForOption(this.passwordOption),
                Resolution = bindingContext.ParseResult.GetValueForOption(this.resolutionOption),
                Domain = bindingContext.ParseResult.GetValueForOption(this.domainOption),
                Scale = bindingContext.ParseResult.GetValueForOption(this.scaleOption),
            };

            // The shared connection settings (name and subsampling) are filled in after the
            // single-system fields, on the same instance that is returned.
            this.InitializeConnectionOptions(bindingContext, options);
            return options;
        }
    }
}
