using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Keysight.Gateways;
using Keysight.Gateways.WebDriver;
using Microsoft.Extensions.Logging;

namespace Keysight.SauceLabs
{
    /// <summary>
    /// A client of the Sauce Labs REST API of one data center. EPGW_SAUCE_URL, when set, replaces the
    /// API and WebDriver (ondemand) hosts of every data center.
    /// </summary>
    public class SauceApiClient
    {
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
        private readonly IHttpClientFactory httpClientFactory;
        private readonly SauceClientOptions options;
        private readonly ILogger<SauceApiClient> logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="SauceApiClient"/> class.
        /// </summary>
        public SauceApiClient(IHttpClientFactory httpClientFactory, SauceClientOptions options, WebDriverProxy webDriverProxy, ILogger<SauceApiClient> logger)
        {
            this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.WebDriverProxy = webDriverProxy ?? throw new ArgumentNullException(nameof(webDriverProxy));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));

            var overrideUrl = new GatewayEnvironmentVariables().GetValue("EPGW_SAUCE_URL");
            var overrideAddress = overrideUrl is null ? null : new Uri(overrideUrl.EndsWith('/') ? overrideUrl : overrideUrl + "/");
            this.ApiAddress = overrideAddress ?? GetAddress("api", options.DataCenter);
            this.WebDriver = new WebDriverUpstream(new Uri(overrideAddress ?? GetAddress("ondemand", options.DataCenter), "wd/hub/"), options.User, options.ApiKey);
        }

        /// <summary>
        /// Gets the data centers the client knows.
        /// </summary>
        public static IReadOnlyList<string> KnownDataCenters { get; } = ["us-west-1", "us-east-4", "eu-central-1"];

        /// <summary>
        /// Gets the base address of the REST API.
        /// </summary>
        public Uri ApiAddress { get; }

        /// <summary>
        /// Gets the WebDriver hub of the data center, with the user's credentials.
        /// </summary>
        public WebDriverUpstream WebDriver { get; }

        /// <summary>
        /// Gets the proxy that sends WebDriver commands to <see cref="WebDriver"/>.
        /// </summary>
        public WebDriverProxy WebDriverProxy { get; }

        /// <summary>
        /// Returns the address of a Sauce Labs host ("api" or "ondemand") in a known data center.
        /// </summary>
        public static Uri GetAddress(string host, string dataCenter)
        {
            ArgumentNullException.ThrowIfNull(host);
            return KnownDataCenters.Contains(dataCenter)
                ? new Uri($"https://{host}.{dataCenter}.saucelabs.com/")
                : throw new ArgumentOutOfRangeException(nameof(dataCenter), dataCenter, $"Unknown Sauce Labs data center; known: {string.Join(", ", KnownDataCenters)}.");
        }

        /// <summary>
        /// Lists the apps in app storage, filtered by name when one is given; returns null when no app has that name.
        /// </summary>
        public virtual async Task<SauceItemsResponse?> ListAppsFromStorage(string? appName, CancellationToken cancellationToken)
        {
            var query = string.IsNullOrEmpty(appName) ? string.Empty : "?name=" + Uri.EscapeDataString(appName);
            var response = await this.Send<SauceItemsResponse>(HttpMethod.Get, "v1/storage/files" + query, null, cancellationToken).ConfigureAwait(false);
            return string.IsNullOrEmpty(appName) || response?.Items.Count > 0 ? response : null;
        }

        /// <summary>
        /// Deletes an app from app storage.
        /// </summary>
        public virtual Task RemoveFromAppStorage(string appId, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(appId);
            return this.Send<JsonNode>(HttpMethod.Delete, "v1/storage/files/" + Uri.EscapeDataString(appId), null, cancellationToken);
        }

        /// <summary>
        /// Uploads an app (a form with "payload" and "name") to app storage.
        /// </summary>
        public virtual Task UploadToAppStorage(MultipartFormDataContent form, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(form);
            return this.Send<JsonNode>(HttpMethod.Post, "v1/storage/upload", form, cancellationToken);
        }

        /// <summary>
        /// Polls the status of a real device every <paramref name="interval"/> until <paramref name="callback"/> returns true.
        /// </summary>
        public virtual async Task WaitForDeviceStatus(string deviceId, Func<DeviceStatus, bool> callback, TimeSpan interval, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(deviceId);
            ArgumentNullException.ThrowIfNull(callback);

            while (true)
            {
                var devices = await this.Send<JsonNode>(HttpMethod.Get, "v1/rdc/devices/status", null, cancellationToken).ConfigureAwait(false);
                var device = devices?["devices"]?.AsArray().FirstOrDefault(d => (string?)d?["descriptor"] == deviceId)
                    ?? throw new InvalidOperationException($"Sauce Labs has no device '{deviceId}'.");
                var state = Enum.Parse<DeviceState>(((string?)device["state"] ?? nameof(DeviceState.Offline)).Replace("_", string.Empty), ignoreCase: true);

                if (callback(new DeviceStatus { Descriptor = deviceId, State = state }))
                {
                    return;
                }

                await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns the id of the user's most recent job (session) that is in progress, or null.
        /// </summary>
        public virtual async Task<string?> FindRunningSession(CancellationToken cancellationToken)
        {
            var jobs = await this.Send<JsonArray>(HttpMethod.Get, $"rest/v1/{Uri.EscapeDataString(this.options.User ?? string.Empty)}/jobs?limit=20&full=true", null, cancellationToken).ConfigureAwait(false);
            return (string?)jobs?.FirstOrDefault(j => (string?)j?["status"] == "in progress")?["id"];
        }

        /// <summary>
        /// Sends a request to the REST API with the user's credentials and reads the JSON answer.
        /// </summary>
        private async Task<T?> Send<T>(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
        {
            using var client = this.httpClientFactory.CreateClient(nameof(SauceApiClient));
            using var request = new HttpRequestMessage(method, new Uri(this.ApiAddress, path)) { Content = content };
            request.Headers.Authorization = this.WebDriver.Authorization;

            this.logger.LogDebug("Sauce Labs {Method} {Path}", method, path);
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                throw new HttpRequestException($"Sauce Labs {method} {path} failed with {(int)response.StatusCode} {response.ReasonPhrase}: {text}", null, response.StatusCode);
            }

            return response.Content.Headers.ContentLength == 0 ? default : await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A client of the WebDriver endpoint of a Sauce Labs session.
    /// </summary>
    public class SauceOnDemandClient
    {
        private readonly SauceApiClient apiClient;
        private string? sessionId;

        /// <summary>
        /// Initializes a new instance of the <see cref="SauceOnDemandClient"/> class.
        /// </summary>
        public SauceOnDemandClient(SauceApiClient apiClient)
        {
            this.apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        }

        /// <summary>
        /// Gets the id of the user's session in progress (such as the one a running gateway opened), looked up on first use.
        /// </summary>
        public virtual string SessionId => this.sessionId ??= this.apiClient.FindRunningSession(CancellationToken.None).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("No Sauce Labs session of this user is in progress.");

        /// <summary>
        /// Sets the location of the device of a session (Appium set geolocation).
        /// </summary>
        public virtual Task SetGeolocation(string sessionId, GeoLocation location, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(sessionId);
            ArgumentNullException.ThrowIfNull(location);
            var body = new JsonObject { ["location"] = JsonSerializer.SerializeToNode(location, GeoLocation.JsonOptions) };
            return this.apiClient.WebDriverProxy.Send(this.apiClient.WebDriver, HttpMethod.Post, $"session/{Uri.EscapeDataString(sessionId)}/location", body, cancellationToken);
        }
    }

    /// <summary>
    /// The states of a Sauce Labs device.
    /// </summary>
    public enum DeviceState
    {
        Available,
        InUse,
        Cleaning,
        Maintenance,
        Rebooting,
        Offline,
    }

    /// <summary>
    /// The status of a Sauce Labs device.
    /// </summary>
    public class DeviceStatus
    {
        public string Descriptor { get; set; }

        public DeviceState State { get; set; }
    }

    /// <summary>
    /// A location of a device.
    /// </summary>
    public class GeoLocation
    {
        /// <summary>
        /// Gets the JSON options of a location: camel case, no null altitude.
        /// </summary>
        internal static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double? Altitude { get; set; }
    }

    /// <summary>
    /// A page of apps in the Sauce Labs app storage.
    /// </summary>
    public class SauceItemsResponse
    {
        public List<SauceStorageItem> Items { get; set; } = new List<SauceStorageItem>();
    }

    /// <summary>
    /// An app in the Sauce Labs app storage.
    /// </summary>
    public class SauceStorageItem
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
