namespace Keysight.Gateways.Rdp
{
    /// <summary>
    /// The settings of a remote desktop connection.
    /// </summary>
    public class RdpOptions : GatewayConnectionOptions
    {
        /// <summary>
        /// Gets or sets the server hostname.
        /// </summary>
        public string ServerHostname { get; set; }

        /// <summary>
        /// Gets or sets the server port.
        /// </summary>
        public int ServerPort { get; set; }

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the pin.
        /// </summary>
        public string Pin { get; set; }

        /// <summary>
        /// Gets or sets the reader name.
        /// </summary>
        public string ReaderName { get; set; }

        /// <summary>
        /// Gets or sets the domain.
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// Gets or sets the resolution.
        /// </summary>
        public string Resolution { get; set; }

        /// <summary>
        /// Gets or sets the rdp version.
        /// </summary>
        public int? RdpVersion { get; set; }

        /// <summary>
        /// Gets or sets the rdp rdp security.
        /// </summary>
        public bool RdpRdpSecurity { get; set; }

        /// <summary>
        /// Gets or sets the rdp tls security.
        /// </summary>
        public bool RdpTlsSecurity { get; set; }

        /// <summary>
        /// Gets or sets the rdp nla security.
        /// </summary>
        public bool RdpNlaSecurity { get; set; }

        /// <summary>
        /// Gets or sets the rdp nla ext security.
        /// </summary>
        public bool RdpNlaExtSecurity { get; set; }

        /// <summary>
        /// Gets or sets the rdp authentication.
        /// </summary>
        public bool RdpAuthentication { get; set; }

        /// <summary>
        /// Gets or sets the rdp negotiate security.
        /// </summary>
        public bool RdpNegotiateSecurity { get; set; }

        /// <summary>
        /// Gets or sets the rdp ignore certificate.
        /// </summary>
        public bool RdpIgnoreCertificate { get; set; }

        /// <summary>
        /// Gets or sets the rdp num of monitors.
        /// </summary>
        public int RdpNumOfMonitors { get; set; }

        /// <summary>
        /// Gets or sets the smartcard logon.
        /// </summary>
        public bool SmartcardLogon { get; set; }
    }
}
