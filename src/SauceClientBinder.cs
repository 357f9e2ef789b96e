/*
 * Generic binder that returns a service of type T rather than an options object. It reads the
 * Sauce Labs user, API key and data center, a configuration directory, a log directory and a log
 * level from the parse result, with environment-variable and directory fallbacks. Those values go
 * into SauceClientOptions and GatewaySettingsStoreOptions. A fresh dependency-injection container
 * is then built with an HTTP client factory, logging, the client options, WebDriverProxy,
 * SauceApiClient and T registered. Because each bind builds a new provider, the singletons are
 * shared only within that single bind.
 */
using System.CommandLine;
using System.CommandLine.Binding;
using Keysight.Gateways.WebDriver;
using Keysight.SauceLabs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Keysight.Gateways;

public class SauceClientBinder<T> : BinderBase<T>
{
    private readonly Option<string> userOption;
    private readonly Option<string> apiKeyOption;
    private readonly Option<string> dataCenterOption;
    private readonly Option<string> logOption;
    private readonly Option<LogLevel> logLevelOption;
    private readonly Option<string> settingsOption;

    /// <summary>
    /// Each of the six options must be non-null, or an ArgumentNullException naming it is thrown.
    /// </summary>
    public SauceClientBinder(
        Option<string> userOption,
        Option<string> apiKeyOption,
        Option<string> dataCenterOption,
        Option<string> logOption,
        Option<LogLevel> logLevelOption,
        Option<string> settingsOption)
    {
        this.userOption = userOption ?? throw new ArgumentNullException(nameof(userOption));
        this.dataCenterOption = dataCenterOption ?? throw new ArgumentNullException(nameof(dataCenterOption));
        this.apiKeyOption = apiKeyOption ?? throw new ArgumentNullException(nameof(apiKeyOption));
        this.logOption = logOption ?? throw new ArgumentNullException(nameof(logOption));
        this.logLevelOption = logLevelOption ?? throw new ArgumentNullException(nameof(logLevelOption));
        this.settingsOption = settingsOption ?? throw new ArgumentNullException(nameof(settingsOption));
    }

    protected override T GetBoundValue(BindingContext bindingContext)
    {
        ArgumentNullException.ThrowIfNull(bindingContext, nameof(bindingContext));

        var user = bindingContext.ParseResult.GetValueForOption(this.userOption);
        var apiKey = bindingContext.ParseResult.GetValueForOption(this.apiKeyOption);
        var dataCenter = bindingContext.ParseResult.GetValueForOption(this.dataCenterOption);
        // The order of precedence is the option value, then the EPGW_SETTINGS variable, then the
        // current directory. Because ?? skips only null, an empty string from the option or the
        // variable is kept.
        var configurationDirectory = bindingContext.ParseResult.GetValueForOption(this.settingsOption) ??
                                     Environment.GetEnvironmentVariable("EPGW_SETTINGS") ??
                                     Environment.CurrentDirectory;
        // The order is the option value, then EPGW_LOGS, then a Logs folder under the
        // configuration directory. With no option or variables and a current directory of /work,
        // the settings go to /work and the logs to /work/Logs.
        var logDirectory = bindingContext.ParseResult.GetValueForOption(this.logOption) ??
                           Environment.GetEnvironmentVariable("EPGW_LOGS") ??
                           Path.Combine(configurationDirectory, "Logs");

        var logLevel = bindingContext.ParseResult.GetValueForOption(this.logLevelOption);

        var clientOptions = new SauceClientOptions
        {
            ApiKey = apiKey,
            DataCenter = dataCenter,
            User = user
        };

        var storeOptions = new GatewaySettingsStoreOptions
        {
            ConfigurationDirectory = configurationDirectory
        };
        storeOptions.LogOptions.LogLevel = logLevel;
        storeOptions.LogOptions.LogDirectory = logDirectory;

        var serviceCollection = new ServiceCollection()
            .AddHttpClient()
            .AddLogging(storeOptions.LogOptions.GetLoggingBuilder(true))
            .AddSingleton(clientOptions)
            .AddSingleton<WebDriverProxy>()
            .AddSingleton<SauceApiClient>()
            .AddSingleton(typeof(T));

        // T is registered as its own type, so the container constructs it by injecting registered
        // services. If T needs a service that is not registered, resolving it throws.
        return serviceCollection.BuildServiceProvider().GetService<T>()!;
    }
}
