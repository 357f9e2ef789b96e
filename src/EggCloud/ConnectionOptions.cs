/*
 * JSON connection settings in which connection-type is required and password is left out of the
 * output entirely when null.
 */
using System.Text.Json.Serialization;

namespace Keysight.Gateways.EggCloud
{
    public class ConnectionOptions
    {
        [JsonPropertyName("connection-type")]
        public required string ConnectionType
        {
            get;
            set;
        }

        [JsonPropertyName("password")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Password
        {
            get;
            set;
        }
    }
}
