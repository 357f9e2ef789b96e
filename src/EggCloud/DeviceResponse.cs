/*
 * Reply listing available devices, written after base properties through order 3.
 */
using System.Text.Json.Serialization;

namespace Keysight.Gateways.EggCloud
{
    public class DeviceResponse : ResponseMessage
    {
        [JsonPropertyName("available-devices")]
        [JsonPropertyOrder(3)]
        public required List<AvailableDevice> AvailableDevices
        {
            get;
            set;
        }
    }
}
