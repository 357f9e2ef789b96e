/*
 * Builds SauceBrowserGatewayOptions from parsed command-line options. It fills browser
 * capabilities (browser name, version and platform, plus tunnel, start URL and screen resolution)
 * and Sauce Labs client settings (API key, data center and user). It then lets the base binder,
 * created with "sauce-browser" and the name and subsampling options, add the shared connection
 * settings. The constructor only validates and stores the options, and all reading happens in
 * GetBoundValue.
 */
using System.CommandLine;
using System.CommandLine.Binding;
using Kaponata.TurboJpeg;
using Keysight.SauceLabs;
using Keysight.SauceLabs.Browsers;

namespace Keysight.Gateways;

public class SauceBrowserGatewayOptionsBinder : GatewayConnectionOptionsBinder<SauceBrowserGatewayOptions>
{
    private readonly Option<string> browserNameOption;
    private readonly Option<string> browserVersionOption;
    private readonly Option<string> platformNameOption;
    private readonly Option<string> tunnelNameOption;
    private readonly Option<string> tunnelOwnerOption;
    private readonly Option<string> urlOption;
    private readonly Option<string> screenResolutionOption;
    private readonly Option<string> apiKeyOption;
    private readonly Option<string> dataCenterOption;
    private readonly Option<string> userOption;

    /// <summary>
    /// All ten Sauce-specific options must be non-null. Each is checked before any field is
    /// assigned, so a null leaves no half-filled binder.
    /// </summary>
    public SauceBrowserGatewayOptionsBinder(
        Option<string> name,
        Option<TJSubsamplingOption> subsampling,
        Option<string> browserNameOption,
        Option<string> browserVersionOption,
        Option<string> platformNameOption,
        Option<string> tunnelNameOption,
        Option<string> tunnelOwnerOption,
        Option<string> urlOption,
        Option<string> screenResolutionOption,
        Option<string> apiKeyOption,
        Option<string> dataCenterOption,
        Option<string> userOption)
        : base("sauce-browser", name, subsampling)
    {
        ArgumentNullException.ThrowIfNull(browserNameOption);
        ArgumentNullException.ThrowIfNull(browserVersionOption);
        ArgumentNullException.ThrowIfNull(platformNameOption);
        ArgumentNullException.ThrowIfNull(tunnelNameOption);
        ArgumentNullException.ThrowIfNull(tunnelOwnerOption);
        ArgumentNullException.ThrowIfNull(urlOption);
        ArgumentNullException.ThrowIfNull(screenResolutionOption);
        ArgumentNullException.ThrowIfNull(apiKeyOption);
        ArgumentNullException.ThrowIfNull(dataCenterOption);
        ArgumentNullException.ThrowIfNull(userOption);

        this.browserNameOption = browserNameOption;
        this.browserVersionOption = browserVersionOption;
        this.platformNameOption = platformNameOption;
        this.tunnelNameOption = tunnelNameOption;
        this.tunnelOwnerOption = tunnelOwnerOption;
        this.urlOption = urlOption;
        this.screenResolutionOption = screenResolutionOption;
        this.apiKeyOption = apiKeyOption;
        this.dataCenterOption = dataCenterOption;
        this.userOption = userOption;
    }

    /// <summary>
    /// Throws when bindingContext is null and returns a new options object on each call.
    /// </summary>
    protected override SauceBrowserGatewayOptions GetBoundValue(BindingContext bindingContext)
    {
        ArgumentNullException.ThrowIfNull(bindingContext, nameof(bindingContext));

        // The URL is read first so that a null or empty value can fall back to "about:blank". An
        // omitted --url or "" gives about:blank, while a value of only spaces is kept as it is.
        var url = bindingContext.ParseResult.GetValueForOption(this.urlOption);

        var capabilities = new SauceBrowserCapabilities
        {
            BrowserName = bindingContext.ParseResult.GetValueForOption(this.browserNameOption),
            BrowserVersion = bindingContext.ParseResult.GetValueForOption(this.browserVersionOption),
            PlatformName = bindingContext.ParseResult.GetValueForOption(this.platformNameOption),
            Options = new SauceBrowserOptions
            {
                TunnelName = bindingContext.ParseResult.GetValueForOption(this.tunnelNameOption),
                TunnelOwner = bindingContext.ParseResult.GetValueForOption(this.tunnelOwnerOption),
                Url = !string.IsNullOrEmpty(url) ? url : "about:blank",
                ScreenResolution = bindingContext.ParseResult.GetValueForOption(this.screenResolutionOption)
            }
        };

        // The credentials go into their own SauceClientOptions beside the capabilities rather than
        // inside them. The same three fields are bound this way in the device binder and in
        // SauceClientBinder.
        var clientOptions = new SauceClientOptions
        {
            ApiKey = bindingContext.ParseResult.GetValueForOption(this.apiKeyOption),
            DataCenter = bindingContext.ParseResult.GetValueForOption(this.dataCenterOption),
            User = bindingContext.ParseResult.GetValueForOption(this.userOption)
        };

        var options = new SauceBrowserGatewayOptions
        {
            Capabilities = capabilities,
            ClientOptions = clientOptions
        };

        // This is called once Capabilities and ClientOptions are set, so the base class works on
        // the finished object.
        this.InitializeConnectionOptions(bindingContext, options);

        return options;
    }
}
