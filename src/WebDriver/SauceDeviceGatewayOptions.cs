using Keysight.SauceLabs;

namespace Keysight.Gateways.WebDriver
{
    /// <summary>
    /// The settings of a Sauce Labs device or emulator connection.
    /// </summary>
    public class SauceDeviceGatewayOptions<T> : GatewayConnectionOptions
    {
        /// <summary>
        /// Gets or sets the capabilities asked of Sauce Labs.
        /// </summary>
        public T Capabilities { get; set; }

        /// <summary>
        /// Gets or sets the credentials and data center of the Sauce Labs client.
        /// </summary>
        public SauceClientOptions ClientOptions { get; set; }

        /// <summary>
        /// Gets or sets the path of an image to inject into the device camera.
        /// </summary>
        public string InjectImagePath { get; set; }
    }
}
