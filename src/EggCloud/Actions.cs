namespace Keysight.Gateways.EggCloud
{
    /// <summary>
    /// Action names sent with cloud messages.
    /// </summary>
    public class Actions
    {
        /// <summary>
        /// Query <see cref="MessageKeys.DeviceRequestTimeFormat"/> formatted start
        /// and end times to determine the available list of devices.
        /// </summary>
        public const string RequestAvailableDevices = "request-available-devices";

        /// <summary>
        /// Login.
        /// </summary>
        public const string Login = "login";

        /// <summary>
        /// Reservation.
        /// </summary>
        public const string Reservation = "reservation";

        /// <summary>
        /// Cancel Reservation
        /// </summary>
        public const string CancelReservation = "cancel-reservation";
    }
}
