using System.Text.Json.Serialization;

namespace Keysight.Gateways
{
    /// <summary>
    /// Encapsulates information about a result of the <c>epgw</c> tool.
    /// </summary>
    public class EpgwResultMessage<T> : EpgwMessage
    {
        /// <inheritdoc/>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public override EpgwMessageType MessageType { get; set; } = EpgwMessageType.Info;

        /// <summary>
        /// Gets or sets the status of the device gateway.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public EpgwConnectStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the serialized information which was retrieved.
        /// </summary>
        public T Value { get; set; }
    }
}
