using System;
using System.Text.Json.Serialization;

namespace Keysight.Gateways
{
    /// <summary>
    /// Encapsulates the list of available readers.
    /// </summary>
    public class EpgwListReaderMessage : EpgwMessage
    {
        /// <inheritdoc/>
        [JsonIgnore]
        public override EpgwMessageType MessageType { get; set; } = EpgwMessageType.ListReader;

        /// <inheritdoc/>
        [JsonIgnore]
        public override DateTimeOffset Timestamp { get; set; }

        /// <summary>
        /// Gets or sets the list available readers.
        /// </summary>
        public string[] Readers { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Gets or sets information about any error which occurred when listing readers
        /// </summary>
        public string Error { get; set; } = String.Empty;
    }
}
