/*
 * Device query with start and end times as strings; orders 2 and 3 serialise them after base
 * properties, which default to order 0.
 */
using System.Text.Json.Serialization;

namespace Keysight.Gateways.EggCloud
{
    public class DeviceRequest : Message
    {
        [JsonPropertyName("start-time")]
        [JsonPropertyOrder(2)]
        public required string StartTime
        {
            get;
            set;
        }

        [JsonPropertyName("end-time")]
        [JsonPropertyOrder(3)]
        public required string EndTime
        {
            get;
            set;
        }
    }
}
