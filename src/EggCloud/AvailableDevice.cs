/*
 * JSON shape of one device in an available-devices reply, with hyphenated wire names set by the
 * attributes; Reservation maps to the active-reservation field.
 */
using System.Text.Json.Serialization;

namespace Keysight.Gateways.EggCloud
{
    public class AvailableDevice
    {
        [JsonPropertyName("device-id")]
        public int DeviceId
        {
            get;
            set;
        }

        [JsonPropertyName("meta-tags")]
        public required List<MetaTag> MetaTags
        {
            get;
            set;
        }

        [JsonPropertyName("active-reservation")]
        public Reservation Reservation
        {
            get;
            set;
        }
    }
}
