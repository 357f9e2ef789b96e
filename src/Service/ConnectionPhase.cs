namespace Keysight.Gateways.Service;

/// <summary>
/// The phases of a connection run by the service.
/// </summary>
public enum ConnectionPhase
{
    Stopped,
    Starting,
    Running,
    Terminating,
    Failed,
}
