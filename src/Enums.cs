namespace Keysight.Gateways
{
    /// <summary>
    /// The kinds of settings store.
    /// </summary>
    public enum SettingsStoreType
    {
        Json,
        Studio,
    }

    /// <summary>
    /// The formats of console output.
    /// </summary>
    public enum ConsoleWriteStyle
    {
        Json,
        Yaml,
    }

    /// <summary>
    /// The kinds of machine-readable message.
    /// </summary>
    public enum EpgwMessageType
    {
        Info,
        Progress,
        ConnectionInformation,
        ListReader,
    }

    /// <summary>
    /// The phases of a gateway connection.
    /// </summary>
    public enum EpgwConnectStatus
    {
        Connecting,
        Processing,
        Ready,
        Disconnecting,
        Disconnected,
        Error,
    }

    /// <summary>
    /// How the VNC server accepts clients.
    /// </summary>
    public enum GatewayConnectionType
    {
        ReverseVnc,
        Vnc,
        SingleVnc,
    }
}
