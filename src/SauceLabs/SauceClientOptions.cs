namespace Keysight.SauceLabs
{
    /// <summary>
    /// The credentials and data center of the Sauce Labs client.
    /// </summary>
    public class SauceClientOptions
    {
        /// <summary>
        /// Gets or sets the api key.
        /// </summary>
        public string ApiKey { get; set; }

        /// <summary>
        /// Gets or sets the data center.
        /// </summary>
        public string DataCenter { get; set; }

        /// <summary>
        /// Gets or sets the user.
        /// </summary>
        public string User { get; set; }
    }
}
