namespace Keysight.Gateways.Screenshot
{
    /// <summary>
    /// The settings of a screenshot connection.
    /// </summary>
    public class ScreenshotOptions : GatewayConnectionOptions
    {
        /// <summary>
        /// Gets or sets the screenshot path.
        /// </summary>
        public string ScreenshotPath { get; set; }
    }
}
