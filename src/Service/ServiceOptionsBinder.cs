/*
 * Builds a ServiceOptions from a parsed command line, falling back to environment variables and
 * then to IConfiguration for each setting. The constructor takes one System.CommandLine option per
 * setting and checks each option's Name, because that name is also used to form the environment
 * variable name and the configuration key. GetBoundValue then resolves each setting through one of
 * three typed GetValue overloads. Each overload applies the same precedence in its own way for
 * strings, ints and bools.
 */
#nullable enable

using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Parsing;
using System.Text.Json;
using Microsoft;
using Microsoft.Extensions.Configuration;

namespace Keysight.Gateways.Service
{
    public class ServiceOptionsBinder : BinderBase<ServiceOptions>
    {
        private readonly IConfiguration configuration;
        private readonly GatewayEnvironmentVariables environmentVariables;

        /// <summary>
        /// Each option's Name is used as is for the configuration key and, in upper snake case
        /// after the EPGW_ prefix, for the environment variable name.
        /// </summary>
        private readonly Option<bool> stdIn;
        private readonly Option<string> username;
        private readonly Option<string> password;
        private readonly Option<string> httpsUrl;
        private readonly Option<int> httpsPort;
        private readonly Option<string> httpsKeyPassword;
        private readonly Option<string> httpsKeyPath;
        private readonly Option<string> httpsCertPath;
        private readonly Option<bool> enableEggcloud;
        private readonly Option<int> eggcloudVncPort;
        private readonly Option<string> oidcAuthority;
        private readonly Option<string> oidcClientSecret;
        private readonly Option<string> oidcClientId;

        public ServiceOptionsBinder(
            IConfiguration configuration,
            GatewayEnvironmentVariables environmentVariables,
            Option<bool> stdIn,
            Option<string> username,
            Option<string> password,
            Option<string> httpsUrl,
            Option<int> httpsPort,
            Option<string> httpsKeyPassword,
            Option<string> httpsKeyPath,
            Option<string> httpsCertPath,
            Option<bool> enableEggcloud,
            Option<int> eggcloudVncPort,
            Option<string> oidcAuthority,
            Option<string> oidcClientSecret,
            Option<string> oidcClientId)
        {
            this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            this.environmentVariables = environmentVariables ?? throw new ArgumentNullException(nameof(environmentVariables));
            this.stdIn = stdIn ?? throw new ArgumentNullException(nameof(stdIn));
            // Rejects an option whose Name differs from the expected one, since a wrong name would
            // silently read the wrong environment variable and configuration key.
            Requires.Range(this.stdIn.Name == "stdIn", nameof(stdIn));
            this.username = username ?? throw new ArgumentNullException(nameof(username));
            Requires.Range(this.username.Name == "username", nameof(username));
            this.password = password ?? throw new ArgumentNullException(nameof(password));
            Requires.Range(this.password.Name == "password", nameof(password));
            this.httpsUrl = httpsUrl ?? throw new ArgumentNullException(nameof(httpsUrl));
            Requires.Range(this.httpsUrl.Name == "httpsUrl", nameof(httpsUrl));
            this.httpsPort = httpsPort ?? throw new ArgumentNullException(nameof(httpsPort));
            Requires.Range(this.httpsPort.Name == "httpsPort", nameof(httpsPort));
            this.httpsKeyPassword = httpsKeyPassword ?? throw new ArgumentNullException(nameof(httpsKeyPassword));
            Requires.Range(this.httpsKeyPassword.Name == "httpsKeyPassword", nameof(httpsKeyPassword));
            this.httpsKeyPath = httpsKeyPath ?? throw new ArgumentNullException(nameof(httpsKeyPath));
            Requires.Range(this.httpsKeyPath.Name == "httpsKeyPath", nameof(httpsKeyPath));
            this.httpsCertPath = httpsCertPath ?? throw new ArgumentNullException(nameof(httpsCertPath));
            Requires.Range(this.httpsCertPath.Name == "httpsCertPath", nameof(httpsCertPath));
            this.enableEggcloud = enableEggcloud ?? throw new ArgumentNullException(nameof(enableEggcloud));
            Requires.Range(this.enableEggcloud.Name == "enableEggcloud", nameof(enableEggcloud));
            this.eggcloudVncPort = eggcloudVncPort ?? throw new ArgumentNullException(nameof(eggcloudVncPort));
            Requires.Range(this.eggcloudVncPort.Name == "eggcloudVncPort", nameof(eggcloudVncPort));
            this.oidcAuthority = oidcAuthority ?? throw new ArgumentNullException(nameof(oidcAuthority));
            Requires.Range(this.oidcAuthority.Name == "oidcAuthority", nameof(oidcAuthority));
            this.oidcClientSecret = oidcClientSecret ?? throw new ArgumentNullException(nameof(oidcClientSecret));
            Requires.Range(this.oidcClientSecret.Name == "oidcClientSecret", nameof(oidcClientSecret));
            this.oidcClientId = oidcClientId ?? throw new ArgumentNullException(nameof(oidcClientId));
            Requires.Range(this.oidcClientId.Name == "oidcClientId", nameof(oidcClientId));
        }

        /// <summary>
        /// Invoked through BinderBase with the command's parse result. It resolves every setting
        /// independently, so one source can supply some values and another source the rest.
        /// </summary>
        protected override ServiceOptions GetBoundValue(BindingContext bindingContext)
        {
            ArgumentNullException.ThrowIfNull(bindingContext);

            // Only the VNC port has a hard default: if the command line, EPGW_EGGCLOUD_VNC_PORT
            // and the eggcloudVncPort key are all absent, 5900 is used, while HttpsPort is left
            // null.
            return new ServiceOptions()
            {
                StdIn = this.GetValue(bindingContext, this.stdIn),
                Username = this.GetValue(bindingContext, this.username),
                Password = this.GetValue(bindingContext, this.password),
                HttpsUrl = this.GetValue(bindingContext, this.httpsUrl),
                HttpsPort = this.GetValue(bindingContext, this.httpsPort),
                HttpsKeyPassword = this.GetValue(bindingContext, this.httpsKeyPassword),
                HttpsKeyPath = this.GetValue(bindingContext, this.httpsKeyPath),
                HttpsCertPath = this.GetValue(bindingContext, this.httpsCertPath),
                EnableEggcloud = this.GetValue(bindingContext, this.enableEggcloud),
                EggCloudVncPort = this.GetValue(bindingContext, this.eggcloudVncPort) ?? 5900,
                OidcAuthority = this.GetValue(bindingContext, this.oidcAuthority),
                OidcClientSecret = this.GetValue(bindingContext, this.oidcClientSecret),
                OidcClientId = this.GetValue(bindingContext, this.oidcClientId),
            };
        }

        /// <summary>
        /// A command-line value wins unless it is null; then the environment variable is asked,
        /// then configuration. For example, httpsKeyPath is converted by SnakeCaseUpper to
        /// HTTPS_KEY_PATH, so the lookup is EPGW_HTTPS_KEY_PATH and then the configuration key
        /// httpsKeyPath.
        /// </summary>
        private string? GetValue(BindingContext bindingContext, Option<string> option)
        {
            return
                bindingContext.ParseResult.GetValueForOption(option) ??
                this.environmentVariables.GetValue($"EPGW_{JsonNamingPolicy.SnakeCaseUpper.ConvertName(option.Name)}") ??
                this.configuration.GetValue<string>(option.Name);
        }

        /// <summary>
        /// HasOption is checked instead of testing for null, because a missing Option&lt;int&gt;
        /// reads as 0, not null. When the option was given on the command line, its value is used
        /// even if it is 0. Otherwise the EPGW_ variable and then configuration are tried, and null
        /// results only if all of them are missing.
        /// </summary>
        private int? GetValue(BindingContext bindingContext, Option<int> option)
        {
            return
                bindingContext.ParseResult.HasOption(option) ? bindingContext.ParseResult.GetValueForOption(option) :
                this.environmentVariables.GetIntValue($"EPGW_{JsonNamingPolicy.SnakeCaseUpper.ConvertName(option.Name)}") ??
                this.configuration.GetValue<int?>(option.Name);
        }

        /// <summary>
        /// As with ints, presence on the command line decides, not the value, so an explicit false
        /// still overrides the environment. When the option is absent and the EPGW_ variable gives
        /// no value, configuration's GetValue&lt;bool&gt; returns false for a missing key, so the
        /// result is never null.
        /// </summary>
        private bool GetValue(BindingContext bindingContext, Option<bool> option)
        {
            return
                bindingContext.ParseResult.HasOption(option) ? bindingContext.ParseResult.GetValueForOption(option) :
                this.environmentVariables.GetBoolValue($"EPGW_{JsonNamingPolicy.SnakeCaseUpper.ConvertName(option.Name)}") ??
                this.configuration.GetValue<bool>(option.Name);
        }
    }
}
