using System;
using System.Text.Json.Serialization;
using Claunia.PropertyList;
using Keysight.Gateways.Service;
using Keysight.Vnc.Encodings;

namespace Keysight.Gateways
{
    /// <summary>
    /// The settings of one named connection.
    /// </summary>
    public class GatewayConnectionOptions
    {
        /// <summary>
        /// Gets or sets the short name of the gateway that serves this connection.
        /// </summary>
        public string GatewayName { get; set; }

        /// <summary>
        /// Gets or sets the name (identifier) of the connection.
        /// </summary>
        public string ConnectionName { get; set; }

        /// <summary>
        /// Gets or sets the name shown to users.
        /// </summary>
        public string ConnectionDisplayName { get; set; }

        /// <summary>
        /// Gets or sets the JPEG parameters used when serving the screen.
        /// </summary>
        public JpegParameters JpegParameters { get; set; } = new JpegParameters();

        /// <summary>
        /// Gets or sets a value indicating whether the connection is complete enough to start.
        /// </summary>
        public bool IsValid { get; set; } = true;

        /// <summary>
        /// Converts these options to an Eggplant Studio connection entry.
        /// </summary>
        public NSDictionary GetStudioConnection(ICredentialStore credentialStore)
        {
            return StudioConnection.FromGatewayConnectionOptions(this, credentialStore);
        }
    }
}
