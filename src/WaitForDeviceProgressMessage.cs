/*
 * A progress message that carries a device state, which is serialized to JSON as the enum member's
 * name rather than its number.
 */
using Keysight.SauceLabs;
using System.Text.Json.Serialization;

namespace Keysight.Gateways
{
    public class WaitForDeviceProgressMessage : EpgwProgressMessage
    {
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public DeviceState DeviceState { get; set; }
    }
}
