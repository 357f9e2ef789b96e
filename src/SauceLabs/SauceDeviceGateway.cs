using System;
using System.Text.Json.Nodes;
using Keysight.Gateways.WebDriver;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Keysight.SauceLabs.Devices
{
    /// <summary>
    /// Serves a Sauce Labs real device session.
    /// </summary>
    public class SauceDeviceGateway : Keysight.Gateways.Gateway
    {
        /// <inheritdoc/>
        public override string ShortName => "sauce-device";

        /// <inheritdoc/>
        public override Type OptionsType => typeof(SauceDeviceGatewayOptions<SauceDesiredDeviceCapabilities>);

        /// <inheritdoc/>
        public override void Configure(HostBuilderContext context, IServiceCollection services, Keysight.Gateways.GatewayConnectionOptions options)
        {
            ArgumentNullException.ThrowIfNull(services);
            var deviceOptions = options as SauceDeviceGatewayOptions<SauceDesiredDeviceCapabilities> ?? throw new ArgumentException("The options are not Sauce Labs device options.", nameof(options));
            var capabilities = deviceOptions.Capabilities ?? new SauceDesiredDeviceCapabilities();

            services.AddSauceClient(deviceOptions.ClientOptions);
            services.AddSingleton<Keysight.Gateways.VncConnection>(sp => new SauceVncConnection(
                sp,
                deviceOptions.ConnectionDisplayName ?? deviceOptions.ConnectionName ?? this.ShortName,
                GetCapabilities(deviceOptions),
                IsNativeApp(capabilities) ? null : capabilities.Url,
                deviceOptions.InjectImagePath,
                touch: true));
        }

        /// <inheritdoc/>
        public override bool HasWebDriverSupport(Keysight.Gateways.GatewayConnectionOptions options) => true;

        /// <summary>
        /// Returns the Appium capabilities of a device or emulator session: an app when one is given, else a browser.
        /// </summary>
        public static JsonObject GetCapabilities(SauceDeviceGatewayOptions<SauceDesiredDeviceCapabilities> options)
        {
            ArgumentNullException.ThrowIfNull(options);
            var capabilities = options.Capabilities ?? new SauceDesiredDeviceCapabilities();
            var native = IsNativeApp(capabilities);

            return SauceVncConnection.Json(
                ("platformName", capabilities.PlatformName),
                ("browserName", native ? null : capabilities.BrowserName),
                ("appium:deviceName", capabilities.DeviceName),
                ("appium:platformVersion", capabilities.PlatformVersion),
                ("appium:app", capabilities.App),
                ("appium:bundleId", capabilities.BundleId),
                ("appium:appPackage", capabilities.AppPackage),
                ("appium:appActivity", capabilities.AppActivity),
                ("appium:sauceLabsImageInjectionEnabled", string.IsNullOrEmpty(options.InjectImagePath) ? null : true),
                ("sauce:options", SauceVncConnection.Json(
                    ("name", options.ConnectionName),
                    ("tunnelName", capabilities.SauceOptions?.TunnelName),
                    ("tunnelOwner", capabilities.SauceOptions?.TunnelOwner))));
        }

        /// <summary>
        /// Returns whether the session runs an app rather than a browser.
        /// </summary>
        internal static bool IsNativeApp(SauceDesiredDeviceCapabilities capabilities)
            => !string.IsNullOrEmpty(capabilities.App) || !string.IsNullOrEmpty(capabilities.BundleId) || !string.IsNullOrEmpty(capabilities.AppPackage);
    }
}
