/*
 * Creates a fresh EpgwClient on each Create call, passing along the same connection client,
 * environment, file system and host options while giving every client its own typed logger. A new
 * instance per call matters because an EpgwClient refuses a second Start and its running and
 * stopping signals complete only once.
 */
namespace Keysight.Gateways.Service;

using System;
using System.IO.Abstractions;

using Keysight.Gateways;
using Microsoft.Extensions.Logging;

/// <summary>
/// A factory for <see cref="EpgwClient"/> instances.
/// </summary>
public class EpgwClientFactory : GatewayClientFactory
{
    private readonly ConnectionClient connectionClient;
    private readonly EggplantEnvironment eggplantEnvironment;
    private readonly IFileSystem fileSystem;
    private readonly EpgwClientOptions clientOptions;
    private readonly ILoggerFactory loggerFactory;

    public EpgwClientFactory(ConnectionClient connectionClient, EggplantEnvironment eggplantEnvironment, IFileSystem fileSystem, EpgwClientOptions clientOptions, ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionClient, nameof(connectionClient));
        ArgumentNullException.ThrowIfNull(eggplantEnvironment, nameof(eggplantEnvironment));
        ArgumentNullException.ThrowIfNull(fileSystem, nameof(fileSystem));
        ArgumentNullException.ThrowIfNull(clientOptions, nameof(clientOptions));
        ArgumentNullException.ThrowIfNull(loggerFactory, nameof(loggerFactory));

        this.connectionClient = connectionClient;
        this.eggplantEnvironment = eggplantEnvironment;
        this.fileSystem = fileSystem;
        this.clientOptions = clientOptions;
        this.loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Creates a new <see cref="GatewayClient"/> instance.
    /// </summary>
    /// <returns>A new <see cref="GatewayClient"/> instance.</returns>
    public override GatewayClient Create()
    {
        // Uses the EpgwClient constructor that builds its own EpgwProcessFactory.
        return new EpgwClient(this.connectionClient, this.eggplantEnvironment, this.fileSystem, this.clientOptions, this.loggerFactory.CreateLogger<EpgwClient>());
    }
}
