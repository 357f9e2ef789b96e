namespace Keysight.Gateways.Service;

using System.Net;

/// <summary>
/// Defines options used in communicating with the gateway service API.
/// </summary>
public class EpgwClientOptions
{
    /// <summary>
    /// Gets the IP address on which the gateway process listens.
    /// </summary>
    public virtual IPAddress Host { get; protected set; } = IPAddress.Loopback;
}
