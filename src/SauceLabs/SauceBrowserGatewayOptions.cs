using Keysight.SauceLabs;

namespace Keysight.SauceLabs.Browsers
{
    /// <summary>
    /// The settings of a Sauce Labs browser connection.
    /// </summary>
    public class SauceBrowserGatewayOptions : Keysight.Gateways.GatewayConnectionOptions
    {
        /// <summary>
        /// Gets or sets the capabilities.
        /// </summary>
        public SauceBrowserCapabilities Capabilities { get; set; }

        /// <summary>
        /// Gets or sets the client options.
        /// </summary>
        public SauceClientOptions ClientOptions { get; set; }
    }
}
