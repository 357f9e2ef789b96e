/*
 * Serves a simulated device. Configure registers the demo options and one DemoVncConnection built
 * from them, and ConfigureApp adds middleware that answers part of the WebDriver session protocol
 * under /wd/hub/session. The middleware keeps the session on the request's VncContext, so a new
 * session replaces the previous one and a delete clears it. Requests that address no current
 * session, or that are unauthenticated while a WebDriver password is set, go on to the next
 * handler.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Keysight.Gateways.WebDriver;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Keysight.Gateways.Demo
{
    /// <summary>
    /// Serves a simulated demo device.
    /// </summary>
    public class DemoGateway : Keysight.Gateways.Gateway
    {
        /// <inheritdoc/>
        public override string ShortName => "demo";

        /// <inheritdoc/>
        public override Type OptionsType => typeof(DemoOptions);

        /// <inheritdoc/>
        public override void Configure(HostBuilderContext context, IServiceCollection services, Keysight.Gateways.GatewayConnectionOptions options)
        {
            ArgumentNullException.ThrowIfNull(services);
            // The as-cast yields null both for null options and for options of another type, so
            // either case throws ArgumentException.
            var demoOptions = options as DemoOptions ?? throw new ArgumentException("The options are not demo options.", nameof(options));
            services.AddSingleton(demoOptions);
            // The instance is created here rather than by a factory, so every resolution gets the
            // same connection.
            services.AddSingleton<VncConnection>(new DemoVncConnection(demoOptions));
        }

        /// <inheritdoc/>
        public override bool HasWebDriverSupport(Keysight.Gateways.GatewayConnectionOptions options) => true;

        /// <summary>
        /// Answers new-session and delete-session, and Appium's activate_app and terminate_app after their delays; the rest
        /// goes on to the gateway's fallbacks.
        /// </summary>
        public override void ConfigureApp(IApplicationBuilder app)
        {
            ArgumentNullException.ThrowIfNull(app);
            app.Use(async (context, next) =>
            {
                var segments = context.Request.Path.Value?.Split('/', StringSplitOptions.RemoveEmptyEntries) ?? [];
                var vncContext = context.RequestServices.GetRequiredService<VncContext>();
                var options = context.RequestServices.GetRequiredService<DemoOptions>();
                var sessionId = vncContext.WebDriverSession?.SessionId;
                var method = context.Request.Method;
                // For example, POST /wd/hub/session (three segments) is handled, but GET on that
                // path is not. /wd/hub/session/abc/url is handled only when abc is the current
                // session id, and with no session every longer path passes on.
                var ours = segments.Length >= 3 && segments[0] == "wd" && segments[1] == "hub" && segments[2] == "session"
                    && (segments.Length == 3 ? HttpMethods.IsPost(method) : sessionId is not null && segments[3] == sessionId);
                var password = context.RequestServices.GetRequiredService<GatewayOptions>().WebDriverEndpoint?.Password;
                if (!ours || (password is not null && context.User.Identity?.IsAuthenticated != true))
                {
                    await next(context);
                    return;
                }

                object? value;
                // Joins the segments after the session id, so
                // /wd/hub/session/abc/appium/device/activate_app gives
                // "appium/device/activate_app". A three-segment path also gives "", so the first
                // case checks the length.
                switch (string.Join('/', segments.Skip(4)))
                {
                    case "" when segments.Length == 3:
                        var body = await context.Request.ReadFromJsonAsync<JsonObject>(context.RequestAborted);
                        // DeepClone is needed because a JsonNode can have only one parent, and the
                        // alwaysMatch node still belongs to the body. A missing body or
                        // alwaysMatch gives empty capabilities, and platformName is filled in only
                        // when it is absent.
                        var capabilities = body?["capabilities"]?["alwaysMatch"]?.DeepClone() as JsonObject ?? new JsonObject();
                        capabilities["platformName"] ??= "Android";
                        vncContext.WebDriverSession = new WebDriverSession { SessionId = Guid.NewGuid().ToString("N"), Capabilities = capabilities };
                        value = vncContext.WebDriverSession;
                        break;
                    // Only DELETE on the exact session path ends the session; other methods on it
                    // reach the default case.
                    case "" when HttpMethods.IsDelete(method):
                        vncContext.WebDriverSession = null;
                        value = null;
                        break;
                    case "appium/device/activate_app" when HttpMethods.IsPost(method):
                        // The delays are in whole seconds from the options, and a client abort
                        // cancels the wait with an OperationCanceledException.
                        await Task.Delay(TimeSpan.FromSeconds(options.LaunchAppDelay), context.RequestAborted);
                        value = null;
                        break;
                    case "appium/device/terminate_app" when HttpMethods.IsPost(method):
                        await Task.Delay(TimeSpan.FromSeconds(options.KillAppDelay), context.RequestAborted);
                        value = true;
                        break;
                    default:
                        await next(context);
                        return;
                }

                // Each reply wraps its result in the WebDriver value envelope: the new session,
                // null after a delete or activate, or true after a terminate.
                await context.Response.WriteAsJsonAsync(new WebDriverResponse<object?> { Value = value }, context.RequestAborted);
            });
        }
    }
}
