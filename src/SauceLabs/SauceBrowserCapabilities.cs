namespace Keysight.SauceLabs.Browsers
{
    /// <summary>
    /// The browser capabilities asked of Sauce Labs.
    /// </summary>
    public class SauceBrowserCapabilities
    {
        /// <summary>
        /// Gets or sets the browser name.
        /// </summary>
        public string BrowserName { get; set; }

        /// <summary>
        /// Gets or sets the browser version.
        /// </summary>
        public string BrowserVersion { get; set; }

        /// <summary>
        /// Gets or sets the platform name.
        /// </summary>
        public string PlatformName { get; set; }

        /// <summary>
        /// Gets or sets the options.
        /// </summary>
        public SauceBrowserOptions Options { get; set; }
    }
}
