using System.Text.Json.Serialization;

namespace Keysight.Gateways
{
    /// <summary>
    /// Encapsulates information about the progress status of the device gateway.
    /// </summary>
    public class EpgwProgressMessage : EpgwMessage
    {
        /// <inheritdoc/>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public override EpgwMessageType MessageType { get; set; } = EpgwMessageType.Progress;

        /// <summary>
        /// Gets or sets the status of the device gateway.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public EpgwConnectStatus Status { get; set; }

        /// <summary>
        /// Gets or sets a human-readable message.
        /// </summary>
        public string Message { get; set; }
    }
}
