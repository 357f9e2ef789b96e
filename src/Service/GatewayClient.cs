namespace Keysight.Gateways.Service;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Runs one connection in a child gateway.
/// </summary>
public abstract class GatewayClient
{
    /// <summary>
    /// Starts the child gateway for <paramref name="connection"/> with <paramref name="variables"/> in its environment.
    /// </summary>
    public abstract Task Start(Connection connection, Dictionary<string, string> variables, LogOptions logOptions);

    /// <summary>
    /// Stops the child gateway, killing it after <paramref name="timeout"/>.
    /// </summary>
    public abstract Task Stop(TimeSpan timeout);
}
