// Stand-in for the iOS device library's image-mounter client: looks up the mounted developer disk image and
// uploads and mounts one (LookupImage, ReceiveBytes, MountImage over length-prefixed property lists).
using Claunia.PropertyList;

namespace AppleDevices
{
    /// <summary>
    /// The image-mounter service.
    /// </summary>
    public class ImageMounter(DeviceConnector connector)
    {
        /// <summary>
        /// The lockdown name of the service.
        /// </summary>
        public const string ServiceName = "com.apple.mobile.mobile_image_mounter";

        /// <summary>
        /// Returns whether a developer disk image is mounted.
        /// </summary>
        public virtual async Task<bool> IsDeveloperImageMountedAsync(MuxerDevice device, CancellationToken cancellationToken)
        {
            using var stream = await connector.StartServiceAsync(device, ServiceName, cancellationToken).ConfigureAwait(false);
            var reply = await PlistMessage.RequestAsync(stream, new NSDictionary { { "Command", "LookupImage" }, { "ImageType", "Developer" } }, "Looking up the developer disk image", cancellationToken).ConfigureAwait(false);
            return (reply.TryGetValue("ImageSignature", out var signatures) && signatures is NSArray { Count: > 0 })
                || (reply.TryGetValue("ImagePresent", out var present) && present is NSNumber number && number.ToBool());
        }

        /// <summary>
        /// Uploads a developer disk image with its signature and mounts it.
        /// </summary>
        public virtual async Task MountDeveloperImageAsync(MuxerDevice device, byte[] image, byte[] signature, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(image);
            ArgumentNullException.ThrowIfNull(signature);
            using var stream = await connector.StartServiceAsync(device, ServiceName, cancellationToken).ConfigureAwait(false);
            var upload = new NSDictionary { { "Command", "ReceiveBytes" }, { "ImageType", "Developer" }, { "ImageSize", image.Length }, { "ImageSignature", new NSData(signature) } };
            await PlistMessage.RequestAsync(stream, upload, "Uploading the developer disk image", cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(image, cancellationToken).ConfigureAwait(false);
            await PlistMessage.ReadAsync(stream, "Uploading the developer disk image", cancellationToken).ConfigureAwait(false);
            var mount = new NSDictionary { { "Command", "MountImage" }, { "ImageType", "Developer" }, { "ImageSignature", new NSData(signature) }, { "ImagePath", "/private/var/mobile/Media/PublicStaging/staging.dimage" } };
            await PlistMessage.RequestAsync(stream, mount, "Mounting the developer disk image", cancellationToken).ConfigureAwait(false);
        }
    }
}
