namespace Keysight.Gateways.CloudSut
{
    /// <summary>
    /// The settings of a cloud SUT connection.
    /// </summary>
    public class CloudSutOptions : GatewayConnectionOptions
    {
        /// <summary>
        /// Gets or sets the dai options.
        /// </summary>
        public DaiClientOptions DaiOptions { get; set; }
    }
}
