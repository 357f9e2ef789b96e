namespace Keysight.SauceLabs.Devices
{
    /// <summary>
    /// The device capabilities asked of Sauce Labs.
    /// </summary>
    public class SauceDesiredDeviceCapabilities
    {
        /// <summary>
        /// Gets or sets the device name.
        /// </summary>
        public string DeviceName { get; set; }

        /// <summary>
        /// Gets or sets the platform name.
        /// </summary>
        public string PlatformName { get; set; }

        /// <summary>
        /// Gets or sets the platform version.
        /// </summary>
        public string PlatformVersion { get; set; }

        /// <summary>
        /// Gets or sets the app.
        /// </summary>
        public string App { get; set; }

        /// <summary>
        /// Gets or sets the bundle id.
        /// </summary>
        public string BundleId { get; set; }

        /// <summary>
        /// Gets or sets the app package.
        /// </summary>
        public string AppPackage { get; set; }

        /// <summary>
        /// Gets or sets the app activity.
        /// </summary>
        public string AppActivity { get; set; }

        /// <summary>
        /// Gets or sets the browser name.
        /// </summary>
        public string BrowserName { get; set; }

        /// <summary>
        /// Gets or sets the url.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the sauce options.
        /// </summary>
        public SauceOptions SauceOptions { get; set; }
    }
}
