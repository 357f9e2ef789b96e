namespace Keysight.Gateways.Service;

/// <summary>
/// Creates <see cref="GatewayClient"/> instances.
/// </summary>
public abstract class GatewayClientFactory
{
    /// <summary>
    /// Creates a new <see cref="GatewayClient"/>.
    /// </summary>
    public abstract GatewayClient Create();
}
