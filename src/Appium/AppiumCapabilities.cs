namespace Keysight.Gateways.Appium
{
    /// <summary>
    /// The capabilities asked of the Appium server.
    /// </summary>
    public class AppiumCapabilities
    {
        /// <summary>
        /// Gets or sets the UDID of an iOS device.
        /// </summary>
        public string Udid { get; set; }

        /// <summary>
        /// Gets or sets the name of an Android device.
        /// </summary>
        public string DeviceName { get; set; }

        /// <summary>
        /// Gets or sets the mjpeg scaling factor.
        /// </summary>
        public int MjpegScalingFactor { get; set; }

        /// <summary>
        /// Gets or sets the mjpeg server framerate.
        /// </summary>
        public int MjpegServerFramerate { get; set; }

        /// <summary>
        /// Gets or sets the mjpeg server screenshot quality.
        /// </summary>
        public int MjpegServerScreenshotQuality { get; set; }

        /// <summary>
        /// Gets or sets the platform name.
        /// </summary>
        public string PlatformName { get; set; }

        /// <summary>
        /// Gets or sets the xcode signing id.
        /// </summary>
        public string XcodeSigningId { get; set; }

        /// <summary>
        /// Gets or sets the xcode org id.
        /// </summary>
        public string XcodeOrgId { get; set; }

        /// <summary>
        /// Gets or sets the show xcode log.
        /// </summary>
        public bool ShowXcodeLog { get; set; }
    }
}
