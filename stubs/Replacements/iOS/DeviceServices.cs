// Stand-in for the iOS device library's service clients the commands use: installation proxy (Browse, Install,
// Uninstall with their progress messages), AFC (writing a file into PublicStaging) and the developer-mode service.
using System.Buffers.Binary;
using System.Text;
using Claunia.PropertyList;

namespace AppleDevices
{
    /// <summary>
    /// The installation proxy: lists, installs and removes applications.
    /// </summary>
    public class InstallationProxy(DeviceConnector connector)
    {
        /// <summary>
        /// The lockdown name of the service.
        /// </summary>
        public const string ServiceName = "com.apple.mobile.installation_proxy";

        /// <summary>
        /// Lists the applications of a type (<c>User</c>, <c>System</c> or <c>Any</c>).
        /// </summary>
        public virtual async Task<IList<NSDictionary>> BrowseAsync(MuxerDevice device, string applicationType, CancellationToken cancellationToken)
        {
            using var stream = await connector.StartServiceAsync(device, ServiceName, cancellationToken).ConfigureAwait(false);
            await PlistMessage.WriteAsync(stream, Command("Browse", new NSDictionary { { "ApplicationType", applicationType } }), cancellationToken).ConfigureAwait(false);
            var applications = new List<NSDictionary>();
            while (true)
            {
                var reply = await PlistMessage.ReadAsync(stream, "Browse", cancellationToken).ConfigureAwait(false);
                if (reply.TryGetValue("CurrentList", out var list))
                {
                    applications.AddRange(((NSArray)list).OfType<NSDictionary>());
                }

                if (reply.TryGetValue("Status", out var status) && status.ToString() == "Complete")
                {
                    return applications;
                }
            }
        }

        /// <summary>
        /// Installs the package uploaded to <paramref name="packagePath"/> (relative to the media folder).
        /// </summary>
        public virtual Task InstallAsync(MuxerDevice device, string packagePath, Action<string, int> progress, CancellationToken cancellationToken)
        {
            var request = Command("Install", new NSDictionary());
            request.Add("PackagePath", packagePath);
            return this.RunAsync(device, request, progress, cancellationToken);
        }

        /// <summary>
        /// Removes an application.
        /// </summary>
        public virtual Task UninstallAsync(MuxerDevice device, string bundleId, Action<string, int> progress, CancellationToken cancellationToken)
        {
            var request = Command("Uninstall", new NSDictionary());
            request.Add("ApplicationIdentifier", bundleId);
            return this.RunAsync(device, request, progress, cancellationToken);
        }

        private static NSDictionary Command(string command, NSDictionary clientOptions) => new() { { "Command", command }, { "ClientOptions", clientOptions } };

        /// <summary>
        /// Sends a command and reports each status with its percentage until <c>Complete</c>.
        /// </summary>
        private async Task RunAsync(MuxerDevice device, NSDictionary request, Action<string, int> progress, CancellationToken cancellationToken)
        {
            using var stream = await connector.StartServiceAsync(device, ServiceName, cancellationToken).ConfigureAwait(false);
            await PlistMessage.WriteAsync(stream, request, cancellationToken).ConfigureAwait(false);
            while (true)
            {
                var reply = await PlistMessage.ReadAsync(stream, request["Command"].ToString()!, cancellationToken).ConfigureAwait(false);
                var status = reply.TryGetValue("Status", out var value) ? value.ToString()! : string.Empty;
                var percent = reply.TryGetValue("PercentComplete", out var number) ? ((NSNumber)number).ToInt() : 100;
                progress?.Invoke(status, percent);
                if (status == "Complete")
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// The file service on the device's media folder (AFC: 40-byte "CFA6LPAA" packet headers).
    /// </summary>
    public class AfcClient(DeviceConnector connector)
    {
        /// <summary>
        /// The lockdown name of the service.
        /// </summary>
        public const string ServiceName = "com.apple.afc";

        private const ulong StatusOperation = 1, MakeDirOperation = 9, FileOpenOperation = 13, FileWriteOperation = 16, FileCloseOperation = 20, WriteOnlyMode = 3;

        /// <summary>
        /// Writes <paramref name="content"/> to <paramref name="path"/>, creating its folder.
        /// </summary>
        public virtual async Task UploadAsync(MuxerDevice device, string path, Stream content, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(path);
            ArgumentNullException.ThrowIfNull(content);
            using var stream = await connector.StartServiceAsync(device, ServiceName, cancellationToken).ConfigureAwait(false);
            ulong packet = 0;
            async Task<byte[]> Call(ulong operation, byte[] header, ReadOnlyMemory<byte> data)
            {
                var buffer = new byte[40 + header.Length + data.Length];
                "CFA6LPAA"u8.CopyTo(buffer);
                BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(8), (ulong)buffer.Length);
                BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(16), (ulong)(40 + header.Length));
                BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(24), packet++);
                BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(32), operation);
                header.CopyTo(buffer, 40);
                data.Span.CopyTo(buffer.AsSpan(40 + header.Length));
                await stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);

                var replyHeader = new byte[40];
                await stream.ReadExactlyAsync(replyHeader, cancellationToken).ConfigureAwait(false);
                var reply = new byte[BinaryPrimitives.ReadUInt64LittleEndian(replyHeader.AsSpan(8)) - 40];
                await stream.ReadExactlyAsync(reply, cancellationToken).ConfigureAwait(false);
                var code = BinaryPrimitives.ReadUInt64LittleEndian(reply);
                if (BinaryPrimitives.ReadUInt64LittleEndian(replyHeader.AsSpan(32)) == StatusOperation && code != 0)
                {
                    throw new IOException($"Writing {path} on the device failed at AFC operation {operation} with status {code}.");
                }

                return reply;
            }

            static byte[] Text(string value) => Encoding.UTF8.GetBytes(value + "\0");

            await Call(MakeDirOperation, Text(Path.GetDirectoryName(path)!.Replace('\\', '/')), default).ConfigureAwait(false);
            var mode = new byte[8];
            BinaryPrimitives.WriteUInt64LittleEndian(mode, WriteOnlyMode);
            var handle = (await Call(FileOpenOperation, [.. mode, .. Text(path)], default).ConfigureAwait(false))[..8];
            var chunk = new byte[65536];
            int read;
            while ((read = await content.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await Call(FileWriteOperation, handle, chunk.AsMemory(0, read)).ConfigureAwait(false);
            }

            await Call(FileCloseOperation, handle, default).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The developer-mode service (<c>com.apple.amfi.lockdown</c>): takes an action number and answers.
    /// </summary>
    public class DeveloperModeService(DeviceConnector connector)
    {
        /// <summary>
        /// The lockdown name of the service.
        /// </summary>
        public const string ServiceName = "com.apple.amfi.lockdown";

        /// <summary>
        /// Sends an action (0 reveals the setting, 1 arms developer mode, 2 enables it after the restart) and returns the answer.
        /// </summary>
        public virtual async Task<NSDictionary> SetAsync(MuxerDevice device, int action, CancellationToken cancellationToken)
        {
            using var stream = await connector.StartServiceAsync(device, ServiceName, cancellationToken).ConfigureAwait(false);
            return await PlistMessage.RequestAsync(stream, new NSDictionary { { "action", action } }, "Developer mode", cancellationToken).ConfigureAwait(false);
        }
    }
}
