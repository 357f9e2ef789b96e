using System.Text.Json.Serialization;

namespace Keysight.Gateways
{
    /// <summary>
    /// Encapsulates information needed to connect to the user experience created by the device gateway.
    /// </summary>
    public class EpgwConnectionInformation : EpgwMessage
    {
        /// <inheritdoc/>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public override EpgwMessageType MessageType { get; set; } = EpgwMessageType.ConnectionInformation;

        /// <summary>
        /// Gets or sets the status of the device gateway.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public EpgwConnectStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the port at which the gateway's VNC server is listening.
        /// </summary>
        public int? VncPort { get; set; }

        /// <summary>
        /// Gets or sets the port at which the gateway's WebDriver server is listening.
        /// </summary>
        public int? WebDriverPort { get; set; }
    }
}
