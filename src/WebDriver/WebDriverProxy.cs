using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Yarp.ReverseProxy.Configuration;

namespace Keysight.Gateways.WebDriver
{
    /// <summary>
    /// Sends WebDriver commands to an upstream WebDriver server, and routes the gateway's WebDriver
    /// endpoint to the upstream session.
    /// </summary>
    public class WebDriverProxy
    {
        private readonly IHttpClientFactory httpClientFactory;
        private readonly ILogger<WebDriverProxy> logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="WebDriverProxy"/> class.
        /// </summary>
        public WebDriverProxy(IHttpClientFactory httpClientFactory, ILogger<WebDriverProxy> logger)
        {
            this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Creates a session with the capabilities that must match (W3C alwaysMatch).
        /// </summary>
        public virtual async Task<WebDriverSession> NewSession(WebDriverUpstream upstream, JsonObject capabilities, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(capabilities);
            var value = await this.Send(upstream, HttpMethod.Post, "session", new JsonObject { ["capabilities"] = new JsonObject { ["alwaysMatch"] = capabilities.DeepClone() } }, cancellationToken).ConfigureAwait(false);
            var session = value?.Deserialize<WebDriverSession>();
            return session?.SessionId is null ? throw new InvalidOperationException("The WebDriver server returned no session id.") : session;
        }

        /// <summary>
        /// Takes a screenshot of a session; returns the PNG bytes.
        /// </summary>
        public virtual async Task<byte[]> TakeScreenshot(WebDriverUpstream upstream, string sessionId, CancellationToken cancellationToken)
        {
            var value = await this.Send(upstream, HttpMethod.Get, $"session/{Uri.EscapeDataString(sessionId)}/screenshot", null, cancellationToken).ConfigureAwait(false);
            return Convert.FromBase64String(value?.GetValue<string>() ?? throw new InvalidOperationException("The WebDriver server returned no screenshot."));
        }

        /// <summary>
        /// Performs W3C actions (a list of input sources) in a session.
        /// </summary>
        public virtual Task PerformActions(WebDriverUpstream upstream, string sessionId, JsonArray actions, CancellationToken cancellationToken)
        {
            return this.Send(upstream, HttpMethod.Post, $"session/{Uri.EscapeDataString(sessionId)}/actions", new JsonObject { ["actions"] = actions }, cancellationToken);
        }

        /// <summary>
        /// Gets the window rectangle of a session.
        /// </summary>
        public virtual async Task<WebDriverRect> GetWindowRect(WebDriverUpstream upstream, string sessionId, CancellationToken cancellationToken)
        {
            var value = await this.Send(upstream, HttpMethod.Get, $"session/{Uri.EscapeDataString(sessionId)}/window/rect", null, cancellationToken).ConfigureAwait(false);
            return value?.Deserialize<WebDriverRect>() ?? new WebDriverRect();
        }

        /// <summary>
        /// Deletes a session.
        /// </summary>
        public virtual Task DeleteSession(WebDriverUpstream upstream, string sessionId, CancellationToken cancellationToken)
        {
            return this.Send(upstream, HttpMethod.Delete, $"session/{Uri.EscapeDataString(sessionId)}", null, cancellationToken);
        }

        /// <summary>
        /// Sends a command to the hub; returns the "value" of the answer, or throws an <see cref="HttpRequestException"/> with the WebDriver error.
        /// </summary>
        public virtual async Task<JsonNode?> Send(WebDriverUpstream upstream, HttpMethod method, string path, JsonNode? body, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(upstream);
            ArgumentNullException.ThrowIfNull(method);
            ArgumentNullException.ThrowIfNull(path);

            using var client = this.httpClientFactory.CreateClient(nameof(WebDriverProxy));
            using var request = new HttpRequestMessage(method, new Uri(upstream.HubAddress, path))
            {
                Content = body is null ? null : JsonContent.Create(body),
            };
            request.Headers.Authorization = upstream.Authorization;

            this.logger.LogDebug("WebDriver {Method} {Path}", method, path);
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            JsonNode? json = null;
            try
            {
                json = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
            }
            catch (JsonException) when (!response.IsSuccessStatusCode)
            {
            }

            if (!response.IsSuccessStatusCode)
            {
                var error = json?["value"]?["error"]?.ToString() ?? response.ReasonPhrase;
                var message = json?["value"]?["message"]?.ToString() ?? text;
                throw new HttpRequestException($"WebDriver {method} {path} failed with {(int)response.StatusCode} {error}: {message}", null, response.StatusCode);
            }

            return json?["value"];
        }

        /// <summary>
        /// Routes the gateway's WebDriver requests for <paramref name="sessionId"/> to the upstream hub, with the upstream
        /// credentials; a null session id removes the route.
        /// </summary>
        public virtual void Route(InMemoryConfigProvider configProvider, WebDriverUpstream upstream, string? sessionId, bool requireAuthorization)
        {
            ArgumentNullException.ThrowIfNull(configProvider);
            ArgumentNullException.ThrowIfNull(upstream);

            if (sessionId is null)
            {
                configProvider.Update(Array.Empty<RouteConfig>(), Array.Empty<ClusterConfig>());
                return;
            }

            // The gateway serves /wd/hub/session/{id}/...; the prefix is swapped for the hub address, and the
            // client's credentials (if any, for the gateway) are replaced by the upstream ones.
            var credentials = upstream.Authorization is null
                ? new Dictionary<string, string> { ["RequestHeaderRemove"] = "Authorization" }
                : new Dictionary<string, string> { ["RequestHeader"] = "Authorization", ["Set"] = upstream.Authorization.ToString() };
            var route = new RouteConfig
            {
                RouteId = "webdriver-session",
                ClusterId = "webdriver-upstream",
                AuthorizationPolicy = requireAuthorization ? "default" : null,
                Match = new RouteMatch { Path = $"/wd/hub/session/{Uri.EscapeDataString(sessionId)}/{{**catch-all}}" },
                Transforms = [new Dictionary<string, string> { ["PathRemovePrefix"] = "/wd/hub" }, credentials],
            };
            var cluster = new ClusterConfig
            {
                ClusterId = "webdriver-upstream",
                Destinations = new Dictionary<string, DestinationConfig> { ["upstream"] = new DestinationConfig { Address = upstream.HubAddress.AbsoluteUri } },
            };

            configProvider.Update([route], [cluster]);
            this.logger.LogInformation("Routing WebDriver session {SessionId} to {Hub}", sessionId, upstream.HubAddress);
        }
    }
}
