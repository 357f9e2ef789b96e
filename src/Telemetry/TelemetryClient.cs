using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Keysight.Gateways.EggplantDefaults;
using Keysight.Gateways.Licensing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PostHog;

namespace Keysight.Gateways.Telemetry
{
    /// <summary>
    /// Initialises telemetry logging.
    /// </summary>
    public class TelemetryClient : ITelemetryClient
    {
        private readonly string computerId;
        private readonly EggplantDefaultsReader eggplantDefaults;
        private readonly IPostHogClient postHogClient;
        private readonly ILogger<TelemetryClient> logger;

        /// <summary>
        /// The computer id is calculated once here and reused for every captured event.
        /// </summary>
        public TelemetryClient(EggplantDefaultsReader eggplantDefaults, ComputerId computerId, IPostHogClient postHogClient, ILogger<TelemetryClient> logger)
        {
            ArgumentNullException.ThrowIfNull(computerId, nameof(computerId));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.postHogClient = postHogClient ?? throw new ArgumentNullException(nameof(postHogClient));
            this.eggplantDefaults = eggplantDefaults ?? throw new ArgumentNullException(nameof(eggplantDefaults));
            this.computerId = computerId.CalculateComputerId();
        }

        /// <summary>
        /// Leaves the defaults reader and PostHog client null; SendTelemetry and SendData would
        /// then fail unless overridden, and SendData's catch turns that into a logged error.
        /// </summary>
        public TelemetryClient()
        {
            this.logger = NullLogger<TelemetryClient>.Instance;
        }

        /// <summary>
        /// Gets a value indicating whether the software should send telemetry.
        /// To be considered valid for sending, the options need to be valid and the eggplant defaults need to indicate that the EULA
        /// agreenment and the Privacy Policy agreement have been accepted and the transmission of installation details is not suppressed.
        /// </summary>
        public virtual bool SendTelemetry => this.eggplantDefaults.IsEulaAgreementAgreed && this.eggplantDefaults.IsPrivacyAgreementAgreed && !this.eggplantDefaults.SuppressTransmissionInstallationDetails;

        /// <summary>
        /// Sends telemetry data to PostHog if the SendTelemetry flag is enabled.
        /// </summary>
        /// <param name="eventName">The name of the telemetry event.</param>
        /// <param name="properties">The properties associated with the telemetry event.</param>
        public virtual async Task SendData(string eventName, Dictionary<string, object> properties)
        {
            // Telemetry failures, including a failed flush, are logged and never propagate to the
            // caller.
            try
            {
                if (this.SendTelemetry)
                {
                    this.postHogClient.Capture(this.computerId, eventName, properties);
                    // Flushed immediately so a single launch event is sent even if the process
                    // exits soon after.
                    await this.postHogClient.FlushAsync();

                    this.logger.LogInformation("Send telemetry event is triggered.");
                }
                else
                {
                    this.logger.LogInformation("Send telemetry is set to false.");
                }
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Failed to send telemetry event {EventName}", eventName);
            }
        }

        public Task SendTelemetryEvent(ITelemetryEvent telemetryEvent)
        {
            ArgumentNullException.ThrowIfNull(telemetryEvent, nameof(telemetryEvent));
            return this.SendData(telemetryEvent.Name, telemetryEvent.Data);
        }
    }
}
