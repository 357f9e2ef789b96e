using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AppleDevices;
using Keysight.Gateways.WebDriver;
using Keysight.SauceLabs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Keysight.Gateways.iOS
{
    /// <summary>
    /// Prepares an iOS device (developer disk image, SpringBoard), forwards a local port to its WebDriverAgent and
    /// serves the WebDriverAgent session through the WebDriver connection.
    /// </summary>
    public class iOSVncConnection : SauceVncConnection
    {
        /// <summary>
        /// The device port WebDriverAgent listens on.
        /// </summary>
        public const int WebDriverAgentPort = 8100;

        private readonly IServiceProvider services;
        private readonly iOSOptions options;
        private readonly TcpListener listener;
        private readonly CancellationTokenSource forwarding = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="iOSVncConnection"/> class.
        /// </summary>
        public iOSVncConnection(IServiceProvider services, iOSOptions options, string name)
            : this(services, options, name, new TcpListener(IPAddress.Loopback, 0))
        {
        }

        private iOSVncConnection(IServiceProvider services, iOSOptions options, string name, TcpListener listener)
            : base(services, name, GetCapabilities(options), null, null, true, new WebDriverUpstream(new Uri($"http://127.0.0.1:{Listen(listener)}/"), null, null))
        {
            this.services = services;
            this.options = options;
            this.listener = listener;
        }

        /// <summary>
        /// Returns the W3C capabilities of the WebDriverAgent session: the device and the screenshot quality and scaling.
        /// </summary>
        public static JsonObject GetCapabilities(iOSOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);
            return Json(
                ("platformName", "iOS"),
                ("appium:udid", options.Udid),
                ("appium:mjpegServerScreenshotQuality", options.ScreenQuality),
                ("appium:mjpegScalingFactor", options.ScalingFactor));
        }

        /// <summary>
        /// Finds the device, mounts its developer disk image when none is, restarts SpringBoard when asked, forwards
        /// the local port to WebDriverAgent and starts the session.
        /// </summary>
        public override async Task Connect(CancellationToken cancellationToken)
        {
            var connector = this.services.GetRequiredService<DeviceConnector>();
            var device = await connector.FindDeviceAsync(this.options.Udid, cancellationToken).ConfigureAwait(false);
            var mounter = this.services.GetRequiredService<ImageMounter>();
            if (!await mounter.IsDeveloperImageMountedAsync(device, cancellationToken).ConfigureAwait(false))
            {
                await this.MountDeveloperImage(connector, mounter, device, cancellationToken).ConfigureAwait(false);
            }

            if (this.options.RestartSpringboard)
            {
                await this.services.GetRequiredService<ProcessControl>().LaunchAsync(device, "com.apple.springboard", true, cancellationToken).ConfigureAwait(false);
            }

            try
            {
                await using var probe = await connector.Muxer.ConnectAsync(device, WebDriverAgentPort, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException($"WebDriverAgent does not answer on port {WebDriverAgentPort} of the device {device.Udid}; install and start it there first.", ex);
            }

            _ = connector.Muxer.ForwardAsync(this.listener, device, WebDriverAgentPort, this.forwarding.Token);
            await base.Connect(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes the session and stops forwarding.
        /// </summary>
        public override async Task Disconnect(CancellationToken cancellationToken)
        {
            await base.Disconnect(cancellationToken).ConfigureAwait(false);
            await this.forwarding.CancelAsync().ConfigureAwait(false);
            this.listener.Stop();
        }

        private static int Listen(TcpListener listener)
        {
            listener.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Mounts DeveloperDiskImage.dmg (and its .signature) from the version folder (such as 17.4) of the
        /// developer disk location, else from the location itself; the location is a folder or the root URL of a repository.
        /// </summary>
        private async Task MountDeveloperImage(DeviceConnector connector, ImageMounter mounter, MuxerDevice device, CancellationToken cancellationToken)
        {
            var logger = this.services.GetRequiredService<ILogger<iOSVncConnection>>();
            var folder = this.options.DeveloperDiskLocation;
            if (string.IsNullOrEmpty(folder))
            {
                logger.LogWarning("The device {Udid} has no developer disk image mounted and no developer disk location is set.", device.Udid);
                return;
            }

            string version;
            using (var lockdown = await connector.ConnectLockdownAsync(device, cancellationToken).ConfigureAwait(false))
            {
                version = string.Join('.', (await lockdown.GetValueAsync(null, "ProductVersion", cancellationToken).ConfigureAwait(false))?.ToString()?.Split('.').Take(2) ?? []);
            }

            string image;
            byte[] imageBytes, signature;
            if (Uri.TryCreate(folder, UriKind.Absolute, out var root) && (root.Scheme == Uri.UriSchemeHttp || root.Scheme == Uri.UriSchemeHttps))
            {
                (image, imageBytes, signature) = await this.FetchDeveloperImage(folder.TrimEnd('/'), version, device, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                image = new[] { Path.Combine(folder, version, "DeveloperDiskImage.dmg"), Path.Combine(folder, "DeveloperDiskImage.dmg") }.FirstOrDefault(File.Exists)
                    ?? throw new FileNotFoundException($"The device {device.Udid} (iOS {version}) has no developer disk image mounted, and {folder} holds no {version}/DeveloperDiskImage.dmg or DeveloperDiskImage.dmg.");
                imageBytes = await File.ReadAllBytesAsync(image, cancellationToken).ConfigureAwait(false);
                signature = await File.ReadAllBytesAsync(image + ".signature", cancellationToken).ConfigureAwait(false);
            }

            await mounter.MountDeveloperImageAsync(device, imageBytes, signature, cancellationToken).ConfigureAwait(false);
            logger.LogInformation("Mounted {Image} on the device {Udid}", image, device.Udid);
        }

        /// <summary>
        /// Fetches DeveloperDiskImage.dmg and its .signature from the version folder of a repository URL, else from its root.
        /// </summary>
        private async Task<(string Image, byte[] ImageBytes, byte[] Signature)> FetchDeveloperImage(string root, string version, MuxerDevice device, CancellationToken cancellationToken)
        {
            var urls = new[] { $"{root}/{version}/DeveloperDiskImage.dmg", $"{root}/DeveloperDiskImage.dmg" };
            var http = this.services.GetRequiredService<IHttpClientFactory>().CreateClient();
            foreach (var url in urls)
            {
                using var response = await http.GetAsync(url, cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var imageBytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                    return (url, imageBytes, await http.GetByteArrayAsync(url + ".signature", cancellationToken).ConfigureAwait(false));
                }
            }

            throw new FileNotFoundException($"The device {device.Udid} (iOS {version}) has no developer disk image mounted, and neither {urls[0]} nor {urls[1]} could be fetched.");
        }
    }
}
