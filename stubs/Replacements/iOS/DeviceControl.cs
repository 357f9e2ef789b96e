// Stand-in for the instruments process-control service and the screen-mirroring switch of the iOS screen
// capture library. Both use lockdown's length-prefixed property lists here: this is the form the ios-device
// stand-in serves, not the message protocol (or USB configuration request) a physical device uses.
using Claunia.PropertyList;

namespace AppleDevices
{
    /// <summary>
    /// Launches applications, optionally ending a running instance first.
    /// </summary>
    public class ProcessControl(DeviceConnector connector)
    {
        /// <summary>
        /// The lockdown name of the service.
        /// </summary>
        public const string ServiceName = "com.apple.instruments.remoteserver.DVTSecureSocketProxy";

        /// <summary>
        /// Launches <paramref name="bundleId"/> and returns its process id.
        /// </summary>
        public virtual async Task<int> LaunchAsync(MuxerDevice device, string bundleId, bool killExisting, CancellationToken cancellationToken)
        {
            using var stream = await connector.StartServiceAsync(device, ServiceName, cancellationToken).ConfigureAwait(false);
            var request = new NSDictionary { { "Command", "Launch" }, { "BundleIdentifier", bundleId }, { "KillExisting", killExisting } };
            var reply = await PlistMessage.RequestAsync(stream, request, $"Launching {bundleId}", cancellationToken).ConfigureAwait(false);
            return ((NSNumber)reply["Pid"]).ToInt();
        }
    }

    /// <summary>
    /// Switches a device into its screen-mirroring (H.264 capture) configuration.
    /// </summary>
    public class ScreenMirrorSwitch(DeviceConnector connector)
    {
        /// <summary>
        /// The lockdown name of the service.
        /// </summary>
        public const string ServiceName = "com.apple.screenmirroring.switch";

        /// <summary>
        /// Enables the configuration; returns whether it is enabled afterwards.
        /// </summary>
        public virtual async Task<bool> EnableAsync(MuxerDevice device, CancellationToken cancellationToken)
        {
            using var stream = await connector.StartServiceAsync(device, ServiceName, cancellationToken).ConfigureAwait(false);
            var reply = await PlistMessage.RequestAsync(stream, new NSDictionary { { "Command", "Enable" } }, "Switching to screen mirroring", cancellationToken).ConfigureAwait(false);
            return reply.TryGetValue("Enabled", out var enabled) && ((NSNumber)enabled).ToBool();
        }
    }
}
