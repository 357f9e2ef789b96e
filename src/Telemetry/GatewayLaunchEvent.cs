using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Keysight.Gateways.Telemetry
{
    /// <summary>
    /// Represents a launch event for the gateway.
    /// </summary>
    /// <param name="eggplantEnvironment">
    /// Required parameter that holds information about the eggplant environment configuration.
    /// This includes details about whether telemetry is supported, the eggplant default configuration,
    /// the gateway version, the type of OS installed, and whether the OS is supported.
    /// </param>
    public class GatewayLaunchEvent(EggplantEnvironment eggplantEnvironment) : ITelemetryEvent
    {
        /// <summary>
        /// Checked here because Data reads version and OS family from it on every access.
        /// </summary>
        private readonly EggplantEnvironment eggplantEnvironment = eggplantEnvironment ?? throw new ArgumentNullException(nameof(eggplantEnvironment));

        /// <summary>
        /// Gets the name of the telemetry event produced by this class.
        /// </summary>
        public string Name => "GatewayLaunchEvent";

        public required string GatewayName { get; set; }

        /// <summary>
        /// Rebuilt on each access, so it reflects the current GatewayName; OS architecture and
        /// description come from the running process.
        /// </summary>
        public Dictionary<string, object> Data => new Dictionary<string, object>()
        {
            { "gatewayName", this.GatewayName },
            { "gatewayVersion", this.eggplantEnvironment.GatewayVersion },
            { "architecture", RuntimeInformation.OSArchitecture.ToString() },
            { "os", this.eggplantEnvironment.OSFamily },
            { "osDescription", RuntimeInformation.OSDescription },
        };
    }
}
