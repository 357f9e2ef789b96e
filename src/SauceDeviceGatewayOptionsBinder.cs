/*
 * Builds SauceDeviceGatewayOptions<SauceDesiredDeviceCapabilities> for the "sauce-device" gateway.
 * The credentials go into SauceClientOptions, and the image-injection path is set on the options.
 * Device capabilities cover device name, platform, app, bundle id, package, activity, browser, URL
 * and tunnel settings nested in SauceOptions. The base binder then adds the shared connection
 * values from the name and subsampling options. Unlike the browser binder, the URL is passed
 * through as parsed with no fallback.
 */
using System.CommandLine;
using System.CommandLine.Binding;
using Kaponata.TurboJpeg;
using Keysight.Gateways.WebDriver;
using Keysight.SauceLabs;
using Keysight.SauceLabs.Devices;
using Microsoft.Extensions.Logging;

namespace Keysight.Gateways;

public class SauceDeviceGatewayOptionsBinder : GatewayConnectionOptionsBinder<SauceDeviceGatewayOptions<SauceDesiredDeviceCapabilities>>
{
    private readonly Option<string> apiKey;
    private readonly Option<string> dataCenter;
    private readonly Option<string> user;
    private readonly Option<string> deviceName;
    private readonly Option<string> platformName;
    private readonly Option<string> app;
    private readonly Option<string> bundleId;
    private readonly Option<string> appPackage;
    private readonly Option<string> appActivity;
    private readonly Option<string> url;
    private readonly Option<string> browserName;
    private readonly Option<string> tunnelName;
    private readonly Option<string> tunnelOwner;
    private readonly Option<string> injectImagePath;

    /// <summary>
    /// Every option must be non-null, and the first null one throws ArgumentNullException. The
    /// parameters place injectImagePath before tunnelName and tunnelOwner, which differs from the
    /// field order, so positional callers must follow the parameter list.
    /// </summary>
    public SauceDeviceGatewayOptionsBinder(
        Option<string> name,
        Option<TJSubsamplingOption> subsampling,
        Option<string> apiKey,
        Option<string> dataCenter,
        Option<string> user,
        Option<string> deviceName,
        Option<string> platformName,
        Option<string> app,
        Option<string> bundleId,
        Option<string> appPackage,
        Option<string> appActivity,
        Option<string> url,
        Option<string> browserName,
        Option<string> injectImagePath,
        Option<string> tunnelName,
        Option<string> tunnelOwner)
        : base("sauce-device", name, subsampling)
    {
        this.apiKey = apiKey ?? throw new ArgumentNullException(nameof(apiKey));
        this.dataCenter = dataCenter ?? throw new ArgumentNullException(nameof(dataCenter));
        this.user = user ?? throw new ArgumentNullException(nameof(user));
        this.deviceName = deviceName ?? throw new ArgumentNullException(nameof(deviceName));
        this.platformName = platformName ?? throw new ArgumentNullException(nameof(platformName));
        this.app = app ?? throw new ArgumentNullException(nameof(app));
        this.bundleId = bundleId ?? throw new ArgumentNullException(nameof(bundleId));
        this.appPackage = appPackage ?? throw new ArgumentNullException(nameof(appPackage));
        this.appActivity = appActivity ?? throw new ArgumentNullException(nameof(appActivity));
        this.url = url ?? throw new ArgumentNullException(nameof(url));
        this.browserName = browserName ?? throw new ArgumentNullException(nameof(browserName));
        this.tunnelName = tunnelName ?? throw new ArgumentNullException(nameof(tunnelName));
        this.tunnelOwner = tunnelOwner ?? throw new ArgumentNullException(nameof(tunnelOwner));
        this.injectImagePath = injectImagePath ?? throw new ArgumentNullException(nameof(injectImagePath));
    }

    /// <summary>
    /// Throws on a null bindingContext. The options object is created first and the capabilities
    /// are attached afterwards, but both are complete before the base class sees them.
    /// </summary>
    protected override SauceDeviceGatewayOptions<SauceDesiredDeviceCapabilities> GetBoundValue(BindingContext bindingContext)
    {
        ArgumentNullException.ThrowIfNull(bindingContext, nameof(bindingContext));

        var clientOptions = new SauceClientOptions
        {
            ApiKey = bindingContext.ParseResult.GetValueForOption(this.apiKey),
            DataCenter = bindingContext.ParseResult.GetValueForOption(this.dataCenter),
            User = bindingContext.ParseResult.GetValueForOption(this.user)
        };

        var options = new SauceDeviceGatewayOptions<SauceDesiredDeviceCapabilities>
        {
            ClientOptions = clientOptions,
            InjectImagePath = bindingContext.ParseResult.GetValueForOption(this.injectImagePath)
        };

        // Every app and browser field is read whatever the platform. Omitted ones come back as the
        // option default or null, and this method does not check which combination is meaningful.
        var capabilities = new SauceDesiredDeviceCapabilities
        {
            DeviceName = bindingContext.ParseResult.GetValueForOption(this.deviceName),
            PlatformName = bindingContext.ParseResult.GetValueForOption(this.platformName),
            App = bindingContext.ParseResult.GetValueForOption(this.app),
            BundleId = bindingContext.ParseResult.GetValueForOption(this.bundleId),
            AppPackage = bindingContext.ParseResult.GetValueForOption(this.appPackage),
            AppActivity = bindingContext.ParseResult.GetValueForOption(this.appActivity),
            BrowserName = bindingContext.ParseResult.GetValueForOption(this.browserName),
            Url = bindingContext.ParseResult.GetValueForOption(this.url),
            SauceOptions = new SauceOptions()
            {
                TunnelName = bindingContext.ParseResult.GetValueForOption(this.tunnelName),
                TunnelOwner = bindingContext.ParseResult.GetValueForOption(this.tunnelOwner),
            },
        };

        // Capabilities are attached before InitializeConnectionOptions, so the base class receives
        // a fully populated object.
        options.Capabilities = capabilities;
        this.InitializeConnectionOptions(bindingContext, options);

        return options;
    }
}
