using System.Text.Json.Serialization;

namespace Keysight.Gateways.WebDriver
{
    /// <summary>
    /// A WebDriver response: its value wrapped in an object.
    /// </summary>
    public class WebDriverResponse<T>
    {
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        [JsonPropertyName("value")]
        public T Value { get; set; }
    }

    /// <summary>
    /// A WebDriver session.
    /// </summary>
    public class WebDriverSession
    {
        /// <summary>
        /// Gets or sets the session id.
        /// </summary>
        [JsonPropertyName("sessionId")]
        public string? SessionId { get; set; }

        /// <summary>
        /// Gets or sets the capabilities of the session.
        /// </summary>
        [JsonPropertyName("capabilities")]
        public System.Text.Json.Nodes.JsonObject? Capabilities { get; set; }
    }

    /// <summary>
    /// A WebDriver error.
    /// </summary>
    public class WebDriverError
    {
        /// <summary>
        /// Gets or sets the error code.
        /// </summary>
        [JsonPropertyName("error")]
        public string Error { get; set; }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        [JsonPropertyName("message")]
        public string Message { get; set; }
    }
}
