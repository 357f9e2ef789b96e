using System;
using System.Text.Json.Serialization;

namespace Keysight.Gateways
{
    /// <summary>
    /// Generic contract for information outputted by the <c>epgw</c> tool.
    /// </summary>
    public class EpgwMessage
    {
        /// <summary>
        /// Gets the date and time at which the message was created.
        /// </summary>
        public virtual DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;

        /// <summary>
        /// Gets or sets the type of message.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public virtual EpgwMessageType MessageType { get; set; }
    }
}
