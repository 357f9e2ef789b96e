namespace Keysight.Gateways.iOS
{
    /// <summary>
    /// The versions of the driver used on iOS devices.
    /// </summary>
    public enum iOSDriverVersion
    {
        V1 = 1,
        V2 = 2,
    }
}
