namespace Keysight.Gateways.Citrix
{
    /// <summary>
    /// The settings of a Citrix connection.
    /// </summary>
    public class CitrixOptions : GatewayConnectionOptions
    {
        /// <summary>
        /// Gets or sets the storefront.
        /// </summary>
        public string Storefront { get; set; }

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the application.
        /// </summary>
        public string Application { get; set; }

        /// <summary>
        /// Gets or sets the screenshot interval.
        /// </summary>
        public int ScreenshotInterval { get; set; }

        /// <summary>
        /// Gets or sets the screen resolution.
        /// </summary>
        public string ScreenResolution { get; set; }
    }
}
