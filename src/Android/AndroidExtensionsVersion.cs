namespace Keysight.Gateways.Android
{
    /// <summary>
    /// The versions of the Android protocol extensions.
    /// </summary>
    public enum AndroidExtensionsVersion
    {
        v1 = 1,
        v2 = 2,
    }
}
