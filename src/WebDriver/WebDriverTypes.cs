using System;
using System.Net.Http.Headers;
using System.Text;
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

    /// <summary>
    /// The rectangle of a window, in CSS pixels (points on devices).
    /// </summary>
    public class WebDriverRect
    {
        /// <summary>
        /// Gets or sets the left edge.
        /// </summary>
        [JsonPropertyName("x")]
        public double X { get; set; }

        /// <summary>
        /// Gets or sets the top edge.
        /// </summary>
        [JsonPropertyName("y")]
        public double Y { get; set; }

        /// <summary>
        /// Gets or sets the width.
        /// </summary>
        [JsonPropertyName("width")]
        public double Width { get; set; }

        /// <summary>
        /// Gets or sets the height.
        /// </summary>
        [JsonPropertyName("height")]
        public double Height { get; set; }
    }

    /// <summary>
    /// An upstream WebDriver server: the address of its hub and the credentials it expects.
    /// </summary>
    public class WebDriverUpstream
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WebDriverUpstream"/> class; without a user no credentials are sent.
        /// </summary>
        public WebDriverUpstream(Uri hubAddress, string? user, string? password)
        {
            ArgumentNullException.ThrowIfNull(hubAddress);
            this.HubAddress = hubAddress.AbsoluteUri.EndsWith('/') ? hubAddress : new Uri(hubAddress.AbsoluteUri + "/");
            this.Authorization = user is null ? null : new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));
        }

        /// <summary>
        /// Gets the address of the hub, ending with a slash (for example https://host/wd/hub/).
        /// </summary>
        public Uri HubAddress { get; }

        /// <summary>
        /// Gets the Basic credentials sent with every request, if any.
        /// </summary>
        public AuthenticationHeaderValue? Authorization { get; }
    }
}
