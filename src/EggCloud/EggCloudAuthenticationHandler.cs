/*
 * Abstract login hooks: AuthenticateAsync yields a session id and optional device id, and
 * ValidateSessionAsync checks an existing session id.
 */
using Microsoft.AspNetCore.Http;

namespace Keysight.Gateways.EggCloud;

public abstract class EggCloudAuthenticationHandler
{
    public abstract Task<(string SessionId, int? DeviceId)> AuthenticateAsync(HttpContext httpContext, LoginRequest request, CancellationToken cancellationToken);

    public abstract Task<bool> ValidateSessionAsync(HttpContext httpContext, string sessionId, CancellationToken cancellationToken);
}
