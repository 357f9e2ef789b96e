// Stand-in for the PostHog client library (telemetry), which no registry serves: it queues
// captured events and posts them as one batch to the configured host when flushed. The
// EPGW_TELEMETRY_URL environment variable, when set, replaces the configured host.
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PostHog
{
    /// <summary>
    /// Where telemetry events are sent.
    /// </summary>
    public class PostHogOptions
    {
        public Uri HostUrl { get; set; }

        public string ProjectApiKey { get; set; }
    }

    /// <summary>
    /// Sends telemetry events.
    /// </summary>
    public interface IPostHogClient
    {
        /// <summary>
        /// Queues an event.
        /// </summary>
        void Capture(string distinctId, string eventName, Dictionary<string, object>? properties);

        /// <summary>
        /// Sends the queued events.
        /// </summary>
        Task FlushAsync();
    }

    /// <summary>
    /// Sends telemetry events to the batch endpoint of the host in <see cref="PostHogOptions"/>.
    /// </summary>
    public class PostHogClient(IOptions<PostHogOptions> options, IHttpClientFactory httpClientFactory, ILogger<PostHogClient> logger) : IPostHogClient
    {
        private readonly List<object> queue = new();

        /// <inheritdoc/>
        public void Capture(string distinctId, string eventName, Dictionary<string, object>? properties)
        {
            lock (this.queue)
            {
                this.queue.Add(new { @event = eventName, distinct_id = distinctId, properties, timestamp = DateTimeOffset.UtcNow });
            }
        }

        /// <inheritdoc/>
        public async Task FlushAsync()
        {
            object[] batch;
            lock (this.queue)
            {
                batch = this.queue.ToArray();
                this.queue.Clear();
            }

            if (batch.Length == 0)
            {
                return;
            }

            using var client = httpClientFactory.CreateClient(nameof(PostHogClient));
            client.Timeout = TimeSpan.FromSeconds(10);
            var host = Environment.GetEnvironmentVariable("EPGW_TELEMETRY_URL") is { Length: > 0 } url ? new Uri(url) : options.Value.HostUrl;
            var response = await client.PostAsJsonAsync(new Uri(host, "batch/"), new { api_key = options.Value.ProjectApiKey, batch });
            logger.LogInformation("Sent {count} telemetry events: {status}", batch.Length, response.StatusCode);
            response.EnsureSuccessStatusCode();
        }
    }
}
