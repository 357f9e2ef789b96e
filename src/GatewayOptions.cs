namespace Keysight.Gateways
{
    /// <summary>
    /// Startup settings shared by the binder and the worker. GatewayWorker changes the endpoint
    /// ports after startup when a port of 0 was replaced by one the operating system assigned.
    /// </summary>
    public class GatewayOptions
    {
        /// <summary>
        /// Gets or sets the end point used by the HTTP server.
        /// </summary>
        public GatewayEndpoint WebDriverEndpoint
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the end point used by the VNC server.
        /// </summary>
        public GatewayEndpoint VncEndpoint
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to make EPGW discoverable
        /// using Bonjour.
        /// </summary>
        public bool Bonjour
        {
            // When true, the worker registers the VNC endpoint as an "_rfb._tcp" service in the
            // "local." domain once the application has started.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating the gateway accepts commands
        /// on standard input.
        /// </summary>
        public bool StdIn
        {
            get;
            set;
        }
    }
}
