/*
 * Runs the connection-management web service. It builds an ASP.NET Core app whose HTTP URLs come
 * from configuration, can add an HTTPS endpoint with a PEM certificate, and turns on Basic
 * authentication when a user name or password is given. The singletons registered here, such as
 * the settings store, the gateway list, ConnectionClient and the client factory, are what the
 * controllers from ConnectionController's assembly receive. A request passes through the
 * NotFoundException handler first, then WebSockets, routing, CORS, authentication when secured,
 * and authorization before it reaches a controller. The method returns once the cancellation token
 * stops the app.
 */
using System;
using System.CommandLine;
using System.CommandLine.IO;
using System.IO.Abstractions;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Asp.Versioning;
using Keysight.Gateways.Service;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using IdunnoBasic = idunno.Authentication.Basic;

namespace Keysight.Gateways
{
    /// <summary>
    /// The handler of the service command.
    /// </summary>
    public partial class GatewayOperations
    {
        /// <summary>
        /// Runs the web service that manages connections until <paramref name="cancellationToken"/> is cancelled,
        /// then stops the child gateways it started.
        /// </summary>
        public async Task Service(IGatewaySettingsStore store, ServiceOptions serviceOptions, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(store);
            ArgumentNullException.ThrowIfNull(serviceOptions);

            // The program's arguments are not passed: HTTP URLs come from ASPNETCORE_URLS (default http://localhost:5000).
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions() { Args = Array.Empty<string>() });
            // Setting either credential secures the service, and the one left unset must then be
            // sent empty: with only Username "admin", a client must send admin with an empty
            // password.
            var secured = serviceOptions.Username is not null || serviceOptions.Password is not null;

            if (serviceOptions.HttpsUrl is not null || serviceOptions.HttpsPort is not null)
            {
                // HttpsCertPath is used without a check, so any HTTPS option needs it; a key
                // password selects the encrypted-PEM loader, and HttpsKeyPath is passed as given.
                var certificate = serviceOptions.HttpsKeyPassword is null
                    ? X509Certificate2.CreateFromPemFile(serviceOptions.HttpsCertPath!, serviceOptions.HttpsKeyPath)
                    : X509Certificate2.CreateFromEncryptedPemFile(serviceOptions.HttpsCertPath!, serviceOptions.HttpsKeyPassword, serviceOptions.HttpsKeyPath);

                // SslStream on Windows cannot use the ephemeral key of a PEM certificate.
                certificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);

                var httpsUrl = serviceOptions.HttpsUrl ?? $"https://*:{serviceOptions.HttpsPort}";
                if (serviceOptions.HttpsUrl is not null && serviceOptions.HttpsPort is not null)
                {
                    httpsUrl = new UriBuilder(httpsUrl) { Port = serviceOptions.HttpsPort.Value }.Uri.GetLeftPart(UriPartial.Authority);
                }

                // UseUrls replaces the configured URL list, so the ASPNETCORE_URLS value, or the
                // default, is joined to the HTTPS URL with ';' to keep the HTTP endpoints
                // listening.
                var httpUrls = builder.Configuration[WebHostDefaults.ServerUrlsKey] ?? "http://localhost:5000";
                builder.WebHost.UseUrls($"{httpUrls};{httpsUrl}");
                // ConfigureHttpsDefaults gives the converted certificate to every HTTPS endpoint,
                // including the one added above.
                builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
            }

            builder.Services
                .AddLogging(store.GatewaySettingsStoreOptions.LogOptions.GetLoggingBuilder())
                .AddSingleton(store)
                .AddSingleton(this.Gateways)
                .AddSingleton<ConnectionClient>()
                .AddSingleton<GatewayClientFactory, EpgwClientFactory>()
                .AddSingleton<EpgwClientOptions, EpgwServiceClientOptions>()
                .AddSingleton<EggplantEnvironment>()
                .AddSingleton<IFileSystem, FileSystem>()
                .AddCors(cors => cors.AddDefaultPolicy(policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()))
                .AddAuthorization(authorization =>
                {
                    if (secured)
                    {
                        // The fallback policy covers endpoints without their own authorization
                        // metadata, so with credentials set every controller action needs an
                        // authenticated user; otherwise it stays null and requests pass unchecked.
                        authorization.FallbackPolicy = new AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build();
                    }
                })
                .AddApiVersioning(versioning => versioning.DefaultApiVersion = new ApiVersion(1, 0))
                .AddMvc();

            builder.Services.AddControllers().AddApplicationPart(typeof(ConnectionController).Assembly);

            if (secured)
            {
                builder.Services.AddAuthentication(IdunnoBasic.BasicAuthenticationDefaults.AuthenticationScheme).AddBasic(basic =>
                {
                    basic.Realm = "Eggplant Gateway";
                    // Basic credentials are accepted on the plain HTTP URLs as well as on HTTPS.
                    basic.AllowInsecureProtocol = true;
                    basic.Events = new()
                    {
                        OnValidateCredentials = context =>
                        {
                            // Both fields are compared ordinally and case-sensitively; on a
                            // mismatch Success is never called, the request stays unauthenticated
                            // and the fallback policy turns it into a challenge.
                            if (string.Equals(context.Username, serviceOptions.Username ?? string.Empty, StringComparison.Ordinal) &&
                                string.Equals(context.Password, serviceOptions.Password ?? string.Empty, StringComparison.Ordinal))
                            {
                                // Giving the identity the scheme name as its authentication type
                                // makes IsAuthenticated true, which the fallback policy checks.
                                context.Principal = new System.Security.Claims.ClaimsPrincipal(new System.Security.Claims.ClaimsIdentity(context.Scheme.Name));
                                context.Success();
                            }

                            return Task.CompletedTask;
                        },
                    };
                });
            }

            if (serviceOptions.StdIn)
            {
                // StandardInputService and the SystemConsole it can resolve as IConsole are
                // registered only when StdIn is set.
                builder.Services.AddSingleton<IConsole, SystemConsole>().AddHostedService<StandardInputService>();
            }

            var app = builder.Build();

            // The connection client reports a missing connection or gateway as a NotFoundException.
            app.Use(async (context, next) =>
            {
                // This middleware is registered first, so it wraps all later middleware and
                // controllers; once the response has started the filter lets the exception
                // through, because the status can no longer change.
                try
                {
                    await next(context).ConfigureAwait(false);
                }
                catch (NotFoundException ex) when (!context.Response.HasStarted)
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    await context.Response.WriteAsync(ex.Message).ConfigureAwait(false);
                }
            });

            app.UseWebSockets();
            app.UseRouting();
            // UseCors sits between UseRouting and UseAuthorization, the order ASP.NET Core needs
            // for endpoint-aware CORS; the default policy admits any origin, header and method.
            app.UseCors();
            if (secured)
            {
                app.UseAuthentication();
            }

            // Authorization always runs; without credentials it has no fallback policy to enforce.
            app.UseAuthorization();
            app.MapControllers();

            // Disposing the host (which RunAsync does) disposes the ConnectionClient, which stops the running children.
            await app.RunAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
