/*
 * Configures a Sauce Labs browser gateway: Configure turns the gateway options into a W3C
 * alwaysMatch capability object, with Sauce settings under "sauce:options", registers the Sauce
 * client, and registers a VNC connection singleton built from that object. WebDriver support is
 * reported for any options.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Keysight.SauceLabs.Browsers
{
    /// <summary>
    /// Serves a Sauce Labs browser session.
    /// </summary>
    public class SauceBrowserGateway : Keysight.Gateways.Gateway
    {
        /// <inheritdoc/>
        public override string ShortName => "sauce-browser";

        /// <inheritdoc/>
        public override Type OptionsType => typeof(SauceBrowserGatewayOptions);

        /// <inheritdoc/>
        public override void Configure(HostBuilderContext context, IServiceCollection services, Keysight.Gateways.GatewayConnectionOptions options)
        {
            ArgumentNullException.ThrowIfNull(services);
            // Options of any other type are rejected, since this gateway's OptionsType is
            // SauceBrowserGatewayOptions.
            var browserOptions = options as SauceBrowserGatewayOptions ?? throw new ArgumentException($"The options are not {nameof(SauceBrowserGatewayOptions)}.", nameof(options));
            // Missing capabilities or Sauce options fall back to empty instances, so the reads
            // below need no null checks.
            var capabilities = browserOptions.Capabilities ?? new SauceBrowserCapabilities();
            var sauceOptions = capabilities.Options ?? new SauceBrowserOptions();

            var alwaysMatch = SauceVncConnection.Json(
                ("browserName", capabilities.BrowserName),
                ("browserVersion", capabilities.BrowserVersion),
                ("platformName", capabilities.PlatformName),
                ("sauce:options", SauceVncConnection.Json(
                    ("name", browserOptions.ConnectionName),
                    ("screenResolution", sauceOptions.ScreenResolution),
                    ("tunnelName", sauceOptions.TunnelName),
                    ("tunnelOwner", sauceOptions.TunnelOwner))));

            services.AddSauceClient(browserOptions.ClientOptions);
            // The display name falls back from ConnectionDisplayName to ConnectionName to
            // "sauce-browser"; the factory runs when VncConnection is first resolved.
            services.AddSingleton<Keysight.Gateways.VncConnection>(sp => new SauceVncConnection(
                sp, browserOptions.ConnectionDisplayName ?? browserOptions.ConnectionName ?? this.ShortName, alwaysMatch, sauceOptions.Url, null, touch: false));
        }

        /// <inheritdoc/>
        public override bool HasWebDriverSupport(Keysight.Gateways.GatewayConnectionOptions options) => true;
    }
}
