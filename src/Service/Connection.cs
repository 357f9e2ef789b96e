namespace Keysight.Gateways.Service;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// A connection as the service shows it: what it is, whether it should run, and how it runs.
/// </summary>
public class Connection
{
    /// <summary>
    /// Gets or sets what the connection is.
    /// </summary>
    public ConnectionMetadata Metadata { get; set; } = new ConnectionMetadata();

    /// <summary>
    /// Gets or sets whether the connection should run.
    /// </summary>
    public ConnectionSpec Spec { get; set; } = new ConnectionSpec();

    /// <summary>
    /// Gets or sets how the connection runs.
    /// </summary>
    public ConnectionStatus Status { get; set; } = new ConnectionStatus();
}

/// <summary>
/// What a connection is.
/// </summary>
public class ConnectionMetadata
{
    /// <summary>
    /// Gets or sets the connection name.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the name shown to users.
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// Gets or sets the short name of the gateway.
    /// </summary>
    public string? Gateway { get; set; }
}

/// <summary>
/// Whether a connection should run.
/// </summary>
public class ConnectionSpec
{
    /// <summary>
    /// Gets or sets a value indicating whether the connection should be connected.
    /// </summary>
    public bool Connected { get; set; }
}

/// <summary>
/// How a connection runs.
/// </summary>
public class ConnectionStatus
{
    /// <summary>
    /// Gets or sets the phase.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ConnectionPhase Phase { get; set; }

    /// <summary>
    /// Gets or sets the last status message.
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// Gets or sets the host of the VNC endpoint.
    /// </summary>
    public string? VncHost { get; set; }

    /// <summary>
    /// Gets or sets the port of the VNC endpoint.
    /// </summary>
    public int VncPort { get; set; }

    /// <summary>
    /// Gets or sets the URL of the WebDriver endpoint.
    /// </summary>
    public string? WebDriverUrl { get; set; }
}

/// <summary>
/// The connections at one revision.
/// </summary>
public class ConnectionList
{
    /// <summary>
    /// Gets or sets the revision, which rises on every change.
    /// </summary>
    public long Revision { get; set; }

    /// <summary>
    /// Gets or sets the connections.
    /// </summary>
    public List<Connection> Items { get; set; } = new List<Connection>();
}
