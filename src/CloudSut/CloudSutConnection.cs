using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Keysight.Gateways.VncSut;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Keysight.Gateways.CloudSut
{
    /// <summary>
    /// Asks a DAI server for a system under test, then serves it as a <see cref="VncSutConnection"/>. The access token
    /// comes from the authority with the OAuth 2.0 client-credentials grant; the SUT request is
    /// <c>POST {Dai}/api/v1/sut</c> with <c>{"connection": name}</c>, answered with <c>{"address", "password"}</c>.
    /// </summary>
    public class CloudSutConnection : VncSutConnection
    {
        private readonly DaiClientOptions options;
        private readonly HttpClient http;

        /// <summary>
        /// Initializes a new instance of the <see cref="CloudSutConnection"/> class.
        /// </summary>
        public CloudSutConnection(string name, DaiClientOptions options, HttpClient http, ILogger logger, IHostApplicationLifetime? lifetime)
            : base(name, null, null, logger, lifetime)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.http = http ?? throw new ArgumentNullException(nameof(http));
        }

        /// <summary>
        /// Gets a token, asks the DAI server for the SUT's VNC address and password, and connects to it.
        /// </summary>
        public override async Task Connect(CancellationToken cancellationToken)
        {
            var authority = this.options.Authority?.TrimEnd('/') ?? throw new InvalidOperationException("The connection has no authority.");
            var dai = this.options.Dai?.TrimEnd('/') ?? throw new InvalidOperationException("The connection has no DAI server.");

            var discovery = await this.Send(new HttpRequestMessage(HttpMethod.Get, authority + "/.well-known/openid-configuration"), "The authority did not give its configuration", cancellationToken).ConfigureAwait(false);
            var tokenRequest = new HttpRequestMessage(HttpMethod.Post, (string?)discovery["token_endpoint"] ?? throw new InvalidOperationException("The authority names no token endpoint."))
            {
                Content = new FormUrlEncodedContent([new KeyValuePair<string, string>("grant_type", "client_credentials")]),
            };
            var credentials = Uri.EscapeDataString(this.options.ClientId ?? string.Empty) + ":" + Uri.EscapeDataString(this.options.ClientSecret ?? string.Empty);
            tokenRequest.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
            var token = await this.Send(tokenRequest, "The authority refused the client credentials", cancellationToken).ConfigureAwait(false);

            var sutRequest = new HttpRequestMessage(HttpMethod.Post, dai + "/api/v1/sut") { Content = JsonContent.Create(new JsonObject { ["connection"] = this.Name }) };
            sutRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", (string?)token["access_token"] ?? throw new InvalidOperationException("The authority sent no access token."));
            var sut = await this.Send(sutRequest, "The DAI server refused the SUT request", cancellationToken).ConfigureAwait(false);
            (this.Address, this.Password) = ((string?)sut["address"], (string?)sut["password"]);
            await base.Connect(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the request and returns the JSON object answered; a refusal throws with the server's reason.
        /// </summary>
        private async Task<JsonObject> Send(HttpRequestMessage request, string refused, CancellationToken cancellationToken)
        {
            using (request)
            using (var response = await this.http.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                JsonObject? json = null;
                try
                {
                    json = JsonNode.Parse(body) as JsonObject;
                }
                catch (JsonException)
                {
                }

                if (!response.IsSuccessStatusCode || json is null)
                {
                    var reason = (string?)json?["error_description"] ?? (string?)json?["error"] ?? (body.Length > 0 ? body : response.ReasonPhrase);
                    throw new HttpRequestException($"{refused}: {reason} ({(int)response.StatusCode})", null, response.StatusCode);
                }

                return json;
            }
        }
    }
}
