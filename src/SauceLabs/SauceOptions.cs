namespace Keysight.SauceLabs.Devices
{
    /// <summary>
    /// The Sauce Labs options of a device session.
    /// </summary>
    public class SauceOptions
    {
        /// <summary>
        /// Gets or sets the tunnel name.
        /// </summary>
        public string TunnelName { get; set; }

        /// <summary>
        /// Gets or sets the tunnel owner.
        /// </summary>
        public string TunnelOwner { get; set; }
    }
}
