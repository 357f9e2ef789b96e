namespace Keysight.Gateways.Demo
{
    /// <summary>
    /// The settings of a demo connection.
    /// </summary>
    public class DemoOptions : GatewayConnectionOptions
    {
        /// <summary>
        /// Gets or sets the trace file name.
        /// </summary>
        public string TraceFileName { get; set; }

        /// <summary>
        /// Gets or sets the connect delay.
        /// </summary>
        public int ConnectDelay { get; set; }

        /// <summary>
        /// Gets or sets the disconnect delay.
        /// </summary>
        public int DisconnectDelay { get; set; }

        /// <summary>
        /// Gets or sets the kill app delay.
        /// </summary>
        public int KillAppDelay { get; set; }

        /// <summary>
        /// Gets or sets the launch app delay.
        /// </summary>
        public int LaunchAppDelay { get; set; }
    }
}
