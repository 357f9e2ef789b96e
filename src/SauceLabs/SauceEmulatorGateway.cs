namespace Keysight.SauceLabs.Devices
{
    /// <summary>
    /// Serves a Sauce Labs emulator session: a device session under its own name.
    /// </summary>
    public class SauceEmulatorGateway : SauceDeviceGateway
    {
        /// <inheritdoc/>
        public override string ShortName => "sauce-emulator";
    }
}
