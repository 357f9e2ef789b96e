namespace Keysight.SauceLabs.Browsers
{
    /// <summary>
    /// The Sauce Labs options of a browser session.
    /// </summary>
    public class SauceBrowserOptions
    {
        /// <summary>
        /// Gets or sets the tunnel name.
        /// </summary>
        public string TunnelName { get; set; }

        /// <summary>
        /// Gets or sets the tunnel owner.
        /// </summary>
        public string TunnelOwner { get; set; }

        /// <summary>
        /// Gets or sets the url.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the screen resolution.
        /// </summary>
        public string ScreenResolution { get; set; }
    }
}
