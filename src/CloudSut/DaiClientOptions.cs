namespace Keysight.Gateways.CloudSut
{
    /// <summary>
    /// The settings of the client of the DAI server.
    /// </summary>
    public class DaiClientOptions
    {
        /// <summary>
        /// Gets or sets the dai.
        /// </summary>
        public string Dai { get; set; }

        /// <summary>
        /// Gets or sets the authority.
        /// </summary>
        public string Authority { get; set; }

        /// <summary>
        /// Gets or sets the client id.
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Gets or sets the client secret.
        /// </summary>
        public string ClientSecret { get; set; }
    }
}
