namespace Keysight.Gateways
{
    /// <summary>
    /// Contains information about the connection between the remote endpoint
    /// and the local client.
    /// </summary>
    public class GatewayEndpoint
    {
        /// <summary>
        /// Gets or sets the address (IPv4, IPv6 or domain name) of the gateway.
        /// </summary>
        public string Address {get; set; } = "127.0.0.1";

        /// <summary>
        /// Gets or sets the port on which the gateway is listening.
        /// </summary>
        public int? Port { get; set; }

        /// <summary>
        /// Gets or sets the type of connection to the gateway.
        /// </summary>
        public GatewayConnectionType GatewayConnectionType { get; set; }

        /// <summary>
        /// Gets or sets the password used to connect to the gateway.
        /// </summary>
        public string? Password { get; set; }

        /// <summary>
        /// Gets or sets the certificate used to verify the gateway's identity.
        /// </summary>
        public string? Certificate { get; set; }
    }
}
