/*
 * Turns parsed command-line values into a GatewayOptions that holds a VNC endpoint and a WebDriver
 * endpoint. The binder stores the option objects it was given. When System.CommandLine asks for
 * the bound value, it reads each option from the parse result. A port that is not given falls back
 * to the value in the environment-variable holder, and a missing host falls back to the loopback
 * address. Both endpoints share the same host, password and certificate.
 */
using System;
using System.CommandLine;
using System.CommandLine.Binding;

namespace Keysight.Gateways
{
    /// <summary>
    /// Maps the command line or <see cref="BindingContext"/> onto an instance
    /// of <see cref="GatewayOptions"/>.
    /// </summary>
    internal class GatewayOptionsBinder : BinderBase<GatewayOptions>
    {
        /// <summary>
        /// These must be the same option instances that were registered on the command, because the
        /// parse result looks values up by the option object itself.
        /// </summary>
        private Option<string> hostOption;
        private Option<int?> vncPortOption;
        private Option<int?> webDriverPortOption;
        private Option<bool> singleConnectionOption;
        private Option<bool> stdInOption;
        private Option<bool> bonjourOption;
        private Option<string> passwordOption;
        private Option<string> certificateOption;
        /// <summary>
        /// Supplies the default VNC and WebDriver ports when the matching port option is not given.
        /// </summary>
        private GatewayEnvironmentVariables gatewayEnvironmentVariables;

        /// <summary>
        /// Every argument is required, and a null one throws ArgumentNullException, so a binder
        /// never exists with an option missing.
        /// </summary>
        public GatewayOptionsBinder(
            Option<string> hostOption,
            Option<int?> vncPortOption,
            Option<int?> webDriverPortOption,
            Option<bool> singleConnectionOption,
            Option<bool> stdInOption,
            Option<bool> bonjourOption,
            Option<string> passwordOption,
            Option<string> certificateOption,
            GatewayEnvironmentVariables gatewayEnvironmentVariables)
        {
            this.hostOption = hostOption ?? throw new ArgumentNullException(nameof(hostOption));
            this.vncPortOption = vncPortOption ?? throw new ArgumentNullException(nameof(vncPortOption));
            this.webDriverPortOption = webDriverPortOption ?? throw new ArgumentNullException(nameof(webDriverPortOption));
            this.singleConnectionOption = singleConnectionOption ?? throw new ArgumentNullException(nameof(singleConnectionOption));
            this.stdInOption = stdInOption ?? throw new ArgumentNullException(nameof(stdInOption));
            this.bonjourOption = bonjourOption ?? throw new ArgumentNullException(nameof(bonjourOption));
            this.passwordOption = passwordOption ?? throw new ArgumentNullException(nameof(passwordOption));
            this.certificateOption = certificateOption ?? throw new ArgumentNullException(nameof(certificateOption));
            this.gatewayEnvironmentVariables = gatewayEnvironmentVariables ?? throw new ArgumentNullException(nameof(gatewayEnvironmentVariables));
        }

        protected override GatewayOptions GetBoundValue(BindingContext bindingContext)
        {
            // Ports are read as nullable so that an absent option (null) stays distinct from an
            // explicit 0; GatewayWorker later replaces a 0 with the port the operating system
            // assigned.
            int? vncPort = bindingContext.ParseResult.GetValueForOption(this.vncPortOption);
            int? webDriverPort = bindingContext.ParseResult.GetValueForOption(this.webDriverPortOption);
            // This flag picks the VNC mode: true gives SingleVnc and false gives ReverseVnc, so
            // this binder never produces plain Vnc.
            bool singleConnection = bindingContext.ParseResult.GetValueForOption(this.singleConnectionOption);
            bool stdIn = bindingContext.ParseResult.GetValueForOption(this.stdInOption);
            string host = bindingContext.ParseResult.GetValueForOption(this.hostOption);
            bool bonjour = bindingContext.ParseResult.GetValueForOption(this.bonjourOption);
            string password = bindingContext.ParseResult.GetValueForOption(this.passwordOption);
            string certificate = bindingContext.ParseResult.GetValueForOption(this.certificateOption);

            return new GatewayOptions()
            {
                StdIn = stdIn,
                Bonjour = bonjour,
                VncEndpoint = new GatewayEndpoint()
                {
                    Address = host ?? "127.0.0.1",
                    Port = vncPort ?? this.gatewayEnvironmentVariables.VncPort,
                    GatewayConnectionType = singleConnection ? GatewayConnectionType.SingleVnc : GatewayConnectionType.ReverseVnc,
                    Password = password,
                    Certificate = certificate,
                },
                WebDriverEndpoint = new GatewayEndpoint()
                {
                    Address = host ?? "127.0.0.1",
                    Port = webDriverPort ?? this.gatewayEnvironmentVariables.WebDriverPort,
                    Password = password,
                    Certificate = certificate,
                },
            };
        }
    }
}
