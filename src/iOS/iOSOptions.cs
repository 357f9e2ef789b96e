namespace Keysight.Gateways.iOS
{
    /// <summary>
    /// The settings of an iOS connection.
    /// </summary>
    public class iOSOptions : GatewayConnectionOptions
    {
        /// <summary>
        /// Gets or sets the UDID of the device.
        /// </summary>
        public string Udid { get; set; }

        /// <summary>
        /// Gets or sets the path of the provisioning profile used to install WebDriverAgent.
        /// </summary>
        public string ProvisioningProfile { get; set; }

        /// <summary>
        /// Gets or sets the path of the developer certificate used to resign WebDriverAgent.
        /// </summary>
        public string DeveloperCertificate { get; set; }

        /// <summary>
        /// Gets or sets the password of the developer certificate.
        /// </summary>
        public string DeveloperCertificatePassword { get; set; }

        /// <summary>
        /// Gets or sets the location of the developer disk images.
        /// </summary>
        public string DeveloperDiskLocation { get; set; }

        /// <summary>
        /// Gets or sets the path of an OEM license.
        /// </summary>
        public string OemLicense { get; set; }

        /// <summary>
        /// Gets or sets the image quality of the screen capture.
        /// </summary>
        public int ScreenQuality { get; set; } = 100;

        /// <summary>
        /// Gets or sets the downscaling percentage of the screen capture.
        /// </summary>
        public int ScalingFactor { get; set; } = 100;

        /// <summary>
        /// Gets or sets a value indicating whether SpringBoard is restarted when connecting.
        /// </summary>
        public bool RestartSpringboard { get; set; }

        /// <summary>
        /// Gets or sets the driver version, or null for the default.
        /// </summary>
        public iOSDriverVersion? DriverVersion { get; set; }
    }
}
