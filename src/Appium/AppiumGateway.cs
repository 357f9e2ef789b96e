/*
 * Registers a connection to a local Appium server reached over WebDriver. Configure builds the
 * server URI from the port and prefix, adds the WebDriver proxy and a SauceVncConnection singleton
 * created with touch input and the capabilities from GetCapabilities.
 */
using System;
using System.Text.Json.Nodes;
using Keysight.Gateways.WebDriver;
using Keysight.SauceLabs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Keysight.Gateways.Appium
{
    /// <summary>
    /// Serves a device driven by an Appium server.
    /// </summary>
    public class AppiumGateway : Keysight.Gateways.Gateway
    {
        /// <inheritdoc/>
        public override string ShortName => "appium";

        /// <inheritdoc/>
        public override Type OptionsType => typeof(AppiumOptions);

        /// <inheritdoc/>
        public override void Configure(HostBuilderContext context, IServiceCollection services, Keysight.Gateways.GatewayConnectionOptions options)
        {
            ArgumentNullException.ThrowIfNull(services);
            var appiumOptions = options as AppiumOptions ?? throw new ArgumentException($"The options are not {nameof(AppiumOptions)}.", nameof(options));
            // Leading slashes of the prefix are trimmed: port 4723 with prefix "/wd/hub" ends in
            // :4723/wd/hub, and with no prefix the path is just "/".
            var server = new Uri($"http://127.0.0.1:{appiumOptions.AppiumServerPort}/{appiumOptions.AppiumServerPrefix?.TrimStart('/')}");

            services.AddWebDriverProxy();
            // The display name falls back to the connection name, then to "appium"; missing
            // capabilities are replaced by an empty set, so every entry in GetCapabilities is then
            // null.
            services.AddSingleton<Keysight.Gateways.VncConnection>(sp => new SauceVncConnection(
                sp,
                appiumOptions.ConnectionDisplayName ?? appiumOptions.ConnectionName ?? this.ShortName,
                GetCapabilities(appiumOptions.AppiumCapabilities ?? new AppiumCapabilities()),
                null,
                null,
                touch: true,
                new WebDriverUpstream(server, null, null)));
        }

        /// <inheritdoc/>
        public override bool HasWebDriverSupport(Keysight.Gateways.GatewayConnectionOptions options) => true;

        /// <summary>
        /// Returns the W3C capabilities of the Appium session: the platform name and the set Appium capabilities, with their prefix.
        /// </summary>
        public static JsonObject GetCapabilities(AppiumCapabilities capabilities)
        {
            ArgumentNullException.ThrowIfNull(capabilities);
            // Zero and negative integers pass as null, so unset MJPEG settings, like a false
            // showXcodeLog, carry no value.
            static JsonNode? IfSet(int value) => value > 0 ? value : null;

            // Only platformName keeps its plain W3C key; every other capability carries the
            // appium: vendor prefix.
            return SauceVncConnection.Json(
                ("platformName", capabilities.PlatformName),
                ("appium:udid", capabilities.Udid),
                ("appium:deviceName", capabilities.DeviceName),
                ("appium:mjpegScalingFactor", IfSet(capabilities.MjpegScalingFactor)),
                ("appium:mjpegServerFramerate", IfSet(capabilities.MjpegServerFramerate)),
                ("appium:mjpegServerScreenshotQuality", IfSet(capabilities.MjpegServerScreenshotQuality)),
                ("appium:xcodeSigningId", capabilities.XcodeSigningId),
                ("appium:xcodeOrgId", capabilities.XcodeOrgId),
                ("appium:showXcodeLog", capabilities.ShowXcodeLog ? true : null));
        }
    }
}
