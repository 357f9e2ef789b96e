namespace Keysight.Gateways.Appium
{
    /// <summary>
    /// The settings of an Appium connection.
    /// </summary>
    public class AppiumOptions : GatewayConnectionOptions
    {
        /// <summary>
        /// Gets or sets the appium capabilities.
        /// </summary>
        public AppiumCapabilities AppiumCapabilities { get; set; }

        /// <summary>
        /// Gets or sets the appium server prefix.
        /// </summary>
        public string AppiumServerPrefix { get; set; }

        /// <summary>
        /// Gets or sets the appium server port.
        /// </summary>
        public int AppiumServerPort { get; set; }
    }
}
