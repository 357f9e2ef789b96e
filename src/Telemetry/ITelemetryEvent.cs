using System.Collections.Generic;

namespace Keysight.Gateways.Telemetry
{
    /// <summary>
    /// An event sent to telemetry servers.
    /// </summary>
    public interface ITelemetryEvent
    {
        /// <summary>
        /// Gets the name of the event.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the properties of the event.
        /// </summary>
        Dictionary<string, object> Data { get; }
    }
}
