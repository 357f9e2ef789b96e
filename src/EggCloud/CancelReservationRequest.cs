/*
 * Message asking to cancel one reservation; the id is read from either a JSON number or a numeric
 * string.
 */
namespace Keysight.Gateways.EggCloud;

public class CancelReservationRequest : Message
{
	[System.Text.Json.Serialization.JsonPropertyName("reservation-id")]
	[System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)]
	public required int ReservationId { get; set; }
}
