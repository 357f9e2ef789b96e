using System.Threading.Tasks;

namespace Keysight.Gateways.Telemetry
{
    /// <summary>
    /// Forwards events to telemetry servers.
    /// </summary>
    public interface ITelemetryClient
    {
        /// <summary>
        /// Sends one event.
        /// </summary>
        Task SendTelemetryEvent(ITelemetryEvent telemetryEvent);
    }
}
