using System;
using System.CommandLine;
using System.CommandLine.Binding;
using Kaponata.TurboJpeg;
using Keysight.Gateways.WebDriver;
using Keysight.SauceLabs;
using Keysight.SauceLabs.Devices;

namespace Keysight.Gateways;

/// <summary>
/// Binds the configuration of a Sauce Emulator gateway to values that can be injected by
/// dependency injection.
/// </summary>
public class SauceEmulatorGatewayOptionsBinder : GatewayConnectionOptionsBinder<SauceDeviceGatewayOptions<SauceDesiredDeviceCapabilities>>
{
    /// <summary>
    /// Each option is held so GetBoundValue can read its parsed value from the same parse result;
    /// these instances must be the ones registered on the command, or the lookup finds nothing.
    /// </summary>
    private readonly Option<string> apiKey;
    private readonly Option<string> dataCenter;
    private readonly Option<string> user;
    private readonly Option<string> platformVersion;
    private readonly Option<string> browserName;
    private readonly Option<string> deviceName;
    private readonly Option<string> platformName;
    private readonly Option<string> tunnelName;
    private readonly Option<string> tunnelOwner;
    private readonly Option<string> app;
    private readonly Option<string> url;

    /// <summary>
    /// Initializes a new instance of the <see cref="SauceEmulatorGatewayOptionsBinder" />
    /// class.
    /// </summary>
    /// <param name="name">
    /// Te name of the connection configuration used.
    /// </param>
    /// <param name="subsampling">
    /// The JPEG subsampling mode used by Eggplant Functional to reduce the bandwidth of the
    /// the connection.
    /// </param>
    /// <param name="apiKey">
    /// The sauce labs API key.
    /// </param>
    /// <param name="dataCenter">
    /// The sauce labs data center.
    /// </param>
    /// <param name="user">
    /// The sauce labs user id.
    /// </param>
    /// <param name="platformVersion">
    /// The version of the OS of the device.
    /// </param>
    /// <param name="browserName">
    /// The name of the browser to use.
    /// </param>
    /// <param name="deviceName">
    /// The name of the device.
    /// </param>
    /// <param name="platformName">
    /// The OS of the device.
    /// </param>
    /// <param name="tunnelName">
    /// The name of the Sauce Connect tunnel.
    /// </param>
    /// <param name="tunnelOwner">
    /// The owner of the Sauce Connect tunnel.
    /// </param>
    /// <param name="app">
    /// The URL to the application to use (Android only).
    /// </param>
    /// <param name="url">
    /// The URL to navigate to (Android only).
    /// </param>
    public SauceEmulatorGatewayOptionsBinder(
        Option<string> name,
        Option<TJSubsamplingOption> subsampling,
        Option<string> apiKey,
        Option<string> dataCenter,
        Option<string> user,
        Option<string> platformVersion,
        Option<string> browserName,
        Option<string> deviceName,
        Option<string> platformName,
        Option<string> tunnelName,
        Option<string> tunnelOwner,
        Option<string> app,
        Option<string> url)
        : base("sauce-emulator", name, subsampling)
    {
        // All eleven options are required up front, so a missing option fails when the binder is
        // built, not later while binding.
        this.apiKey = apiKey ?? throw new ArgumentNullException(nameof(apiKey));
        this.dataCenter = dataCenter ?? throw new ArgumentNullException(nameof(dataCenter));
        this.user = user ?? throw new ArgumentNullException(nameof(user));
        this.platformVersion = platformVersion ?? throw new ArgumentNullException(nameof(platformVersion));
        this.browserName = browserName ?? throw new ArgumentNullException(nameof(browserName));
        this.deviceName = deviceName ?? throw new ArgumentNullException(nameof(deviceName));
        this.platformName = platformName ?? throw new ArgumentNullException(nameof(platformName));
        this.tunnelName = tunnelName ?? throw new ArgumentNullException(nameof(tunnelName));
        this.tunnelOwner = tunnelOwner ?? throw new ArgumentNullException(nameof(tunnelOwner));
        this.app = app ?? throw new ArgumentNullException(nameof(app));
        this.url = url ?? throw new ArgumentNullException(nameof(url));
    }

    /// <inheritdoc />
    protected override SauceDeviceGatewayOptions<SauceDesiredDeviceCapabilities> GetBoundValue(
        BindingContext bindingContext)
    {
        ArgumentNullException.ThrowIfNull(bindingContext);

        // The API key, data center and user go into the client options, which are kept apart from
        // the device capabilities sent with the session request.
        var sauceClientOptions = new SauceClientOptions()
        {
            ApiKey = bindingContext.ParseResult.GetValueForOption(this.apiKey),
            DataCenter = bindingContext.ParseResult.GetValueForOption(this.dataCenter),
            User = bindingContext.ParseResult.GetValueForOption(this.user),
        };

        var gatewayOptions = new SauceDeviceGatewayOptions<SauceDesiredDeviceCapabilities>()
        {
            ClientOptions = sauceClientOptions
        };

        // Tunnel name and owner are nested inside SauceOptions rather than set on the capabilities
        // directly; options not given on the command line are left at their parsed default.
        gatewayOptions.Capabilities = new SauceDesiredDeviceCapabilities()
        {
            PlatformVersion = bindingContext.ParseResult.GetValueForOption(this.platformVersion),
            BrowserName = bindingContext.ParseResult.GetValueForOption(this.browserName),
            DeviceName = bindingContext.ParseResult.GetValueForOption(this.deviceName),
            PlatformName = bindingContext.ParseResult.GetValueForOption(this.platformName),
            App = bindingContext.ParseResult.GetValueForOption(this.app),
            Url = bindingContext.ParseResult.GetValueForOption(this.url),
            SauceOptions = new SauceOptions()
            {
                TunnelName = bindingContext.ParseResult.GetValueForOption(this.tunnelName),
                TunnelOwner = bindingContext.ParseResult.GetValueForOption(this.tunnelOwner),
            },
        };

        // The shared connection settings (name, subsampling) are filled in by the base class after
        // the Sauce-specific values are set.
        this.InitializeConnectionOptions(bindingContext, gatewayOptions);

        return gatewayOptions;
    }
}
