/*
 * Reply to a cancellation, adding no fields to ResponseMessage.
 */
namespace Keysight.Gateways.EggCloud;

public class CancelReservationResponse : ResponseMessage
{
}
