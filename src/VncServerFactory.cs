/*
 * Builds the generic host that runs a gateway. It registers logging, telemetry, VNC security and
 * the VNC implementation, and then lets the gateway add its own services. When the gateway
 * supports WebDriver, it also sets up a Kestrel web host with optional Basic authentication, a
 * reverse proxy and a few fixed WebDriver session routes. The routes are matched in order and end
 * with a catch-all. The caller must supply options with a VncEndpoint. The returned builder is not
 * built here, so none of the ConfigureServices delegates run until the caller builds it.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.IO;
using System.IO.Abstractions;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Keysight.Gateways.EggplantDefaults;
using Keysight.Gateways.Licensing;
using Keysight.Gateways.ServiceDiscovery;
using Keysight.Gateways.Telemetry;
using Keysight.Gateways.WebDriver;
using Keysight.Vnc;
using Keysight.Vnc.RemoteViewing;
using Keysight.Vnc.Security;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PostHog;
using Spectre.Console;
using IdunnoBasic = idunno.Authentication.Basic;

namespace Keysight.Gateways
{
    /// <summary>
    /// Holds the gateway, its connection options and the settings store, and combines them with
    /// per-call options in CreateHost.
    /// </summary>
    public class VncServerFactory
    {
        private readonly Gateway gateway;
        private readonly GatewayConnectionOptions connectionOptions;
        private readonly IGatewaySettingsStore gatewaySettingsStore;

        /// <summary>
        /// Gets or sets a function to add support for all the actual VNC and WebDriver logic.
        /// </summary>
        public Func<IWebHostBuilder, IWebHostBuilder> AddWebServer { get; set; } = WebHostBuilderKestrelExtensions.UseKestrel;


        /// <summary>
        /// All three arguments are required, and a null argument throws at construction rather than
        /// later inside a host configuration callback.
        /// </summary>
        public VncServerFactory(Gateway gateway, GatewayConnectionOptions connectionOptions, IGatewaySettingsStore gatewaySettingsStore)
        {
            this.gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
            this.connectionOptions = connectionOptions ?? throw new ArgumentNullException(nameof(connectionOptions));
            this.gatewaySettingsStore = gatewaySettingsStore ?? throw new ArgumentNullException(nameof(gatewaySettingsStore));
        }


        /// <summary>
        /// Creates an ASP.NET host for this VNC Server.
        /// </summary>
        public IHostBuilder CreateHost(string[] args, GatewaySettingsStoreOptions settingsStoreOptions, GatewayOptions options, Action<IServiceCollection>? vncImplementation = null)
        {
            ArgumentNullException.ThrowIfNull(options, nameof(options));
            // VncEndpoint is dereferenced unconditionally below, for security selection and port
            // defaulting, so a missing endpoint fails here instead of during host build.
            ArgumentNullException.ThrowIfNull(options.VncEndpoint, nameof(options.VncEndpoint));
            var hostBuilder = Host.CreateDefaultBuilder(args);
            // User secrets are layered on top of the default configuration sources that
            // Host.CreateDefaultBuilder sets up from args.
            hostBuilder.ConfigureAppConfiguration((hostingContext, config) =>
            {
                config.AddUserSecrets("fd6d4189-c12b-4ee8-a23e-3c2414953d6e");
            });

            hostBuilder.ConfigureServices((hostContext, services) =>
            {
                // Supplies the PostHog host and project key through the options pattern, where the
                // PostHogClient registered further down can pick them up.
                services.Configure<PostHogOptions>(postHogOptions =>
                {
                    postHogOptions.HostUrl = new Uri("https://eu.posthog.com/");
                    postHogOptions.ProjectApiKey = "<posthog-project-api-key>";
                });

                // A single VncContext instance is created per host and handed to AddVncContext.
                // The WebDriver routes below resolve VncContext from request services to read the
                // current session.
                var vncContext = new VncContext();

                // Logging is configured from the settings store held by this factory, while the
                // settingsStoreOptions argument and its LogOptions are registered separately as
                // singletons.
                services
                    .AddLogging(gatewaySettingsStore.GatewaySettingsStoreOptions.LogOptions.GetLoggingBuilder())
                    .AddHttpClient()
                    .AddComputerId()                          // support for technical machine identification for gateway
                    .AddVncContext(vncContext)
                    .AddSingleton<IConsole, SystemConsole>()
                    .AddSingleton<IAnsiConsole>(AnsiConsole.Console)
                    .AddSingleton<EggplantEnvironment>()
                    .AddSingleton<IFileSystem, FileSystem>()
                    .AddSingleton<ServiceDiscoveryClient>()
                    .AddSingleton(settingsStoreOptions)
                    .AddSingleton(settingsStoreOptions.LogOptions);



                // A certificate takes precedence over a plain password. With a certificate,
                // VeNCrypt is always registered, and RSA-AES is added only when the certificate
                // carries an RSA private key; the password falls back to empty for RSA-AES. With
                // no certificate but a password, classic VNC authentication is used. With neither,
                // no RfbSecurityProvider is registered here.
                if (options.VncEndpoint.Certificate is not null)
                {
                    var certificate = new X509Certificate2(options.VncEndpoint.Certificate);
                    var privateKey = certificate.GetRSAPrivateKey();

                    services.AddSingleton(new VeNCryptSecurityOptions(certificate));
                    // Registering several RfbSecurityProvider singletons means resolving
                    // IEnumerable<RfbSecurityProvider> yields all of them, while resolving a
                    // single one yields the last registered.
                    services.AddSingleton<RfbSecurityProvider, VeNCryptSecurityProvider>();

                    if (privateKey is not null)
                    {
                        services.AddSingleton(new RsaAesSecurityOptions(certificate.GetRSAPrivateKey(), options.VncEndpoint.Password ?? string.Empty));
                        services.AddSingleton<RfbSecurityProvider, RsaAesSecurityProvider>();
                    }
                }
                else if (options.VncEndpoint.Password is not null)
                {
                    services.AddSingleton(new VncAuthenticationOptions { Password = options.VncEndpoint.Password });
                    services.AddSingleton<RfbSecurityProvider, VncAuthenticationProvider>();
                }

                // A caller-supplied delegate fully replaces the managed VNC registration, so
                // nothing from AddManagedVnc is added in that case.
                if (vncImplementation is null)
                {
                    services.AddManagedVnc();
                }
                else
                {
                    vncImplementation(services);
                }

                services.AddSingleton(this.gateway);
                services.AddSingleton(this.connectionOptions.JpegParameters);

                // We cannot simply use an IConsole in the TelemetryClient because its constructor needs
                // to be empty for Moq.
                services.AddSingleton<ITelemetryClient, TelemetryClient>();
                services.AddSingleton<IPostHogClient, PostHogClient>();
                services.AddSingleton<EggplantDefaultsReader>();
                // The gateway configures its services after all defaults above, so its
                // registrations come later and win when a single service is resolved.
                this.gateway.Configure(hostContext, services, this.connectionOptions);

                // Default to port 5500 for reverse VNC servers because that's what VNC Viewer expects.
                options.VncEndpoint.Port = options.VncEndpoint.Port ?? (options.VncEndpoint.GatewayConnectionType == GatewayConnectionType.ReverseVnc ? 5500 : 5900);

                // GatewayWorker runs as a hosted service, started and stopped with the host.
                services.AddHostedService<GatewayWorker>();
            });

            // The whole web host, including its port, authentication and routes, exists only when
            // the gateway reports WebDriver support for these connection options.
            if (this.gateway.HasWebDriverSupport(this.connectionOptions))
            {
                hostBuilder.ConfigureWebHost(webBuilder =>
                {
                    // The defaulted port is written back into the options object, which is the
                    // same instance registered as a singleton at the end of this method.
                    options.WebDriverEndpoint.Port = options.WebDriverEndpoint.Port ?? 5000;

                    var url = new UriBuilder()
                    {
                        Host = options.WebDriverEndpoint.Address,
                        Port = options.WebDriverEndpoint.Port.Value,
                    };

                    webBuilder.UseUrls(url.Uri.AbsoluteUri);
                    // AddWebServer defaults to UseKestrel but is a settable property, so the
                    // server can be replaced without changing this method.
                    this.AddWebServer(webBuilder);

                    // Captured once so that the middleware pipeline and every IsAuthorized call
                    // agree on whether credentials are checked.
                    var shouldAuthenticate = options.WebDriverEndpoint.Password != null;

                    webBuilder.ConfigureServices(services =>
                    {
                        // Basic authentication is only registered when a WebDriver password
                        // exists, which matches the shouldAuthenticate flag used in the pipeline.
                        if (options.WebDriverEndpoint.Password != null)
                        {
                            services.AddAuthentication(IdunnoBasic.BasicAuthenticationDefaults.AuthenticationScheme)
                            .AddBasic(basicOptions =>
                            {
                                basicOptions.Realm = "Eggplant Gateway";
                                // This lets Basic credentials be accepted over plain HTTP, which
                                // is the scheme the URL above produces.
                                basicOptions.AllowInsecureProtocol = true;

                                basicOptions.Events = new()
                                {
                                    OnValidateCredentials = context =>
                                    {
                                        // Only the password is compared, and any user name is
                                        // accepted. On a mismatch, neither Success nor Fail is
                                        // called, so authentication does not succeed and
                                        // IsAuthorized answers 401.
                                        if (context.Password == options.WebDriverEndpoint.Password)
                                        {
                                            context.Principal = new System.Security.Claims.ClaimsPrincipal(new System.Security.Claims.ClaimsIdentity(context.Scheme.Name));
                                            context.Success();
                                        }

                                        return Task.CompletedTask;
                                    }
                                };
                            });

                            services.AddAuthorization();
                        }

                        // The reverse proxy is registered in both cases, and MapReverseProxy below
                        // depends on it.
                        services.AddReverseProxy().LoadFromMemory();
                    });

                    webBuilder.Configure(configureApp =>
                    {
                        // Routing must come before authentication, authorization and UseEndpoints
                        // so that endpoint metadata is available to them.
                        configureApp.UseRouting();

                        if (shouldAuthenticate)
                        {
                            configureApp.UseAuthentication();
                            configureApp.UseAuthorization();
                        }

                        configureApp.UseEndpoints(endpoints =>
                        {
                            // When using IHostBuilder.ConfigureWebHostDefaults
                            // add the middleware in Configure and map the proxy:
                            endpoints.MapReverseProxy();
                        });

                        // The gateway's own middleware runs after the proxy endpoints and before
                        // the fixed WebDriver fallbacks below.
                        this.gateway.ConfigureApp(configureApp);



                        // This is an exact match on /wd/hub/session. It is placed before the
                        // StartsWithSegments branch further down, which would otherwise also
                        // capture this path. Each UseWhen branch ends in Run, so a matched request
                        // never returns to the main pipeline.
                        configureApp.UseWhen(
                            context => context.Request.Path == "/wd/hub/session",
                            app => app.Run(async context =>
                            {
                                if (!await IsAuthorized(context, shouldAuthenticate))
                                {
                                    return;
                                }

                                var vncContext = context.RequestServices.GetRequiredService<VncContext>();

                                // With no active session, the response is a bare 404 without a
                                // body.
                                if (vncContext.WebDriverSession?.SessionId == null)
                                {
                                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                                }
                                else
                                {
                                    context.Response.StatusCode = StatusCodes.Status200OK;

                                    await context.Response.WriteAsJsonAsync(
                                        new WebDriverResponse<WebDriverSession>()
                                        {
                                            Value = vncContext.WebDriverSession,
                                        }, context.RequestAborted);
                                }
                            }));

                        // The path "/wd/hub/sessions" is a different segment from
                        // "/wd/hub/session", so only this branch handles it.
                        configureApp.UseWhen(
                            context => context.Request.Path == "/wd/hub/sessions",
                            app => app.Run(async context =>
                            {
                                if (!await IsAuthorized(context, shouldAuthenticate))
                                {
                                    return;
                                }

                                var vncContext = context.RequestServices.GetRequiredService<VncContext>();

                                // Listing sessions always succeeds. It returns an empty list, or a
                                // single entry with empty browserName and platformName
                                // capabilities.
                                context.Response.StatusCode = StatusCodes.Status200OK;

                                if (vncContext.WebDriverSession?.SessionId == null)
                                {
                                    await context.Response.WriteAsJsonAsync(
                                        new WebDriverResponse<List<object>>()
                                        {
                                            Value = new List<object>(),
                                        }, context.RequestAborted)
                                        .ConfigureAwait(false);
                                }
                                else
                                {
                                    await context.Response.WriteAsJsonAsync(
                                        new WebDriverResponse<List<object>>()
                                        {
                                            Value = new List<object>()
                                            {
                                                    new
                                                    {
                                                        sessionId = vncContext.WebDriverSession!.SessionId,
                                                        capabilities = new
                                                        {
                                                            browserName = string.Empty,
                                                            platformName = string.Empty,
                                                        },
                                                    }
                                            },
                                        }, context.RequestAborted)
                                        .ConfigureAwait(false);
                                }
                            }));

                        // This catches every deeper session path, such as
                        // "/wd/hub/session/abc/url", after the two exact matches have had their
                        // chance.
                        configureApp.UseWhen(
                            context => context.Request.Path.StartsWithSegments("/wd/hub/session"),
                            app => app.Run(async context =>
                        {
                            if (!await IsAuthorized(context, shouldAuthenticate))
                            {
                                return;
                            }

                            // Any command addressed to a session path is answered as an invalid
                            // session, whether or not a session is active.
                            context.Response.StatusCode = StatusCodes.Status404NotFound;
                            await context.Response.WriteAsJsonAsync(
                                new WebDriverResponse<WebDriverError>()
                                {
                                    Value = new WebDriverError()
                                    {
                                        Error = "invalid session id",
                                        Message = "Invalid Session ID"
                                    }
                                }, context.RequestAborted);
                        }));

                        // This is the terminal handler for every request that nothing earlier
                        // handled. It answers 404 with the gateway version text.
                        configureApp.Run(async context =>
                        {
                            if (!await IsAuthorized(context, shouldAuthenticate))
                            {
                                return;
                            }

                            context.Response.StatusCode = StatusCodes.Status404NotFound;

                            await context.Response.WriteAsync($"Eggplant Gateway version {ThisAssembly.AssemblyInformationalVersion}");
                        });
                    });
                });
            }

            // The GatewayOptions instance registered here is the one whose ports were defaulted
            // above, so consumers see the final port values.
            hostBuilder.ConfigureServices(services =>
            {
                services.AddSingleton(options);
            });
            return hostBuilder;
        }

        /// <summary>
        /// When authentication is disabled, this returns true without touching the request.
        /// Otherwise it runs the default scheme, which is Basic as registered above. On failure it
        /// sets 401 and returns false, and callers then return without writing a body.
        /// </summary>
        private static async Task<bool> IsAuthorized(HttpContext context, bool shouldAuthenticate)
        {
            if (shouldAuthenticate)
            {
                var authenticationResult = await context.AuthenticateAsync();

                if (!authenticationResult.Succeeded)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return false;
                }
            }

            return true;
        }
    }
}
