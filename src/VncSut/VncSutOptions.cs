namespace Keysight.Gateways.VncSut
{
    /// <summary>
    /// The settings of a connection to a VNC server.
    /// </summary>
    public class VncSutOptions : GatewayConnectionOptions
    {
        /// <summary>
        /// Gets or sets the address.
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        public string Password { get; set; }
    }
}
