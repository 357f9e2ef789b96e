// Stand-in for iOS devices attached through usbmuxd: serves the muxer socket (list devices, connect to a device
// port) and plays each device named on the command line: lockdown (port 62078) and the services it starts
// (installation proxy, AFC staging, developer mode, screen-mirroring switch, image mounter, process control) and
// WebDriverAgent on device port 8100, which is the Sauce stand-in's WebDriver hub.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Claunia.PropertyList;

namespace StandIns;

/// <summary>
/// The <c>ios-device</c> verb: <c>ios-device --socket PATH|UNIX:PATH|HOST:PORT --device UDID,NAME,VERSION [--device ...]</c>.
/// </summary>
public sealed class iOSDeviceStandIn : IDisposable
{
    private readonly Socket listener;
    private readonly string? socketPath;

    /// <summary>
    /// Starts serving the muxer on <paramref name="address"/> for the given devices.
    /// </summary>
    public iOSDeviceStandIn(string address, IEnumerable<(string Udid, string Name, string Version)> devices)
    {
        this.Devices = devices.Select((d, i) => new Device(i + 1, d.Udid, d.Name, d.Version)).ToList();
        var endpoint = AppleDevices.MuxerClient.ParseAddress(address);
        if (endpoint is DnsEndPoint tcp)
        {
            this.listener = new Socket(SocketType.Stream, ProtocolType.Tcp);
            this.listener.Bind(new IPEndPoint(IPAddress.Parse(tcp.Host == "localhost" ? "127.0.0.1" : tcp.Host), tcp.Port));
            this.Address = $"{tcp.Host}:{((IPEndPoint)this.listener.LocalEndPoint!).Port}";
        }
        else
        {
            this.socketPath = endpoint.ToString()!;
            File.Delete(this.socketPath);
            this.listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            this.listener.Bind(endpoint);
            this.Address = address;
        }

        this.listener.Listen();
        _ = Task.Run(this.AcceptLoop);
    }

    /// <summary>Gets the address the muxer listens on (a TCP port 0 replaced by the real one).</summary>
    public string Address { get; }

    /// <summary>Gets the devices played.</summary>
    public IReadOnlyList<Device> Devices { get; }

    /// <summary>
    /// Serves until the process is stopped; returns 1 on bad arguments.
    /// </summary>
    public static int Run(string[] args)
    {
        string? address = null;
        var devices = new List<(string, string, string)>();
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"Missing value for {args[i]}");
                switch (args[i])
                {
                    case "--socket": address = Value(); break;
                    case "--device":
                        var parts = Value().Split(',');
                        devices.Add(parts.Length == 3 ? (parts[0], parts[1], parts[2]) : throw new ArgumentException("--device takes UDID,NAME,VERSION"));
                        break;
                    default: throw new ArgumentException($"Unexpected argument '{args[i]}'");
                }
            }

            _ = address ?? throw new ArgumentException("--socket is required");
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine($"ios-device: {ex.Message}");
            Console.Error.WriteLine("Usage: ios-device --socket PATH|UNIX:PATH|HOST:PORT --device UDID,NAME,VERSION [--device ...]");
            return 1;
        }

        using var standIn = new iOSDeviceStandIn(address, devices);
        Console.WriteLine($"Listening on {standIn.Address} with {string.Join(", ", standIn.Devices.Select(d => d.Udid))}; set USBMUXD_SOCKET_ADDRESS={standIn.Address}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        this.listener.Dispose();
        foreach (var device in this.Devices)
        {
            device.Stop();
        }

        if (this.socketPath is not null)
        {
            File.Delete(this.socketPath);
        }
    }

    internal static void Log(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");

    internal static async Task<NSDictionary?> ReadPlist(Stream stream)
    {
        var header = new byte[4];
        if (await stream.ReadAtLeastAsync(header, 4, false) < 4)
        {
            return null;
        }

        var body = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
        await stream.ReadExactlyAsync(body);
        return (NSDictionary)PropertyListParser.Parse(body);
    }

    internal static Task WritePlist(Stream stream, NSDictionary message) => AppleDevices.PlistMessage.WriteAsync(stream, message, CancellationToken.None);

    private async Task AcceptLoop()
    {
        while (true)
        {
            Socket client;
            try
            {
                client = await this.listener.AcceptAsync();
            }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                using var stream = new NetworkStream(client, true);
                try
                {
                    await this.ServeMuxer(stream);
                }
                catch (Exception ex) when (ex is IOException or EndOfStreamException or SocketException or ObjectDisposedException)
                {
                }
                catch (Exception ex)
                {
                    Log($"muxer: {ex}");
                }
            });
        }
    }

    /// <summary>
    /// Answers muxer requests (16-byte little-endian header, XML plist) until a Connect hands the stream to a device port.
    /// </summary>
    private async Task ServeMuxer(Stream stream)
    {
        var header = new byte[16];
        while (await stream.ReadAtLeastAsync(header, 16, false) == 16)
        {
            var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header) - 16];
            await stream.ReadExactlyAsync(body);
            var request = (NSDictionary)PropertyListParser.Parse(body);
            var tag = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
            switch (request["MessageType"].ToString())
            {
                case "ListDevices":
                    var list = new NSArray(this.Devices.Select(d => (NSObject)new NSDictionary
                    {
                        { "DeviceID", d.Id },
                        { "MessageType", "Attached" },
                        { "Properties", new NSDictionary { { "ConnectionType", "USB" }, { "DeviceID", d.Id }, { "SerialNumber", d.Udid }, { "ProductID", 4776 } } },
                    }).ToArray());
                    await Reply(new NSDictionary { { "DeviceList", list } });
                    break;
                case "Connect":
                    var port = BinaryPrimitives.ReverseEndianness((ushort)((NSNumber)request["PortNumber"]).ToInt());
                    var device = this.Devices.FirstOrDefault(d => d.Id == ((NSNumber)request["DeviceID"]).ToInt());
                    var handler = device?.Handler(port);
                    // An unknown DeviceID gets result 3 here, the same as a closed port, whereas
                    // usbmuxd answers an unknown device with its separate bad-device result (2).
                    await Reply(new NSDictionary { { "MessageType", "Result" }, { "Number", handler is null ? 3 : 0 } });
                    if (handler is not null)
                    {
                        await handler(stream);
                        return;
                    }

                    break;
                default:
                    await Reply(new NSDictionary { { "MessageType", "Result" }, { "Number", 1 } });
                    break;
            }

            async Task Reply(NSDictionary message)
            {
                var reply = Encoding.UTF8.GetBytes(message.ToXmlPropertyList());
                var replyHeader = new byte[16];
                BinaryPrimitives.WriteInt32LittleEndian(replyHeader, 16 + reply.Length);
                BinaryPrimitives.WriteInt32LittleEndian(replyHeader.AsSpan(4), 1);
                BinaryPrimitives.WriteInt32LittleEndian(replyHeader.AsSpan(8), 8);
                BinaryPrimitives.WriteInt32LittleEndian(replyHeader.AsSpan(12), tag);
                await stream.WriteAsync(replyHeader.Concat(reply).ToArray());
            }
        }
    }

    /// <summary>
    /// One device: its lockdown values, applications, staged files and the services lockdown started.
    /// </summary>
    public sealed class Device(int id, string udid, string name, string version)
    {
        private readonly ConcurrentDictionary<int, string> started = new();
        private readonly ConcurrentDictionary<string, byte[]> files = new();
        private readonly List<(string Id, string Name, string Version, string Type)> applications =
        [
            ("com.apple.mobilesafari", "Safari", version, "System"),
            ("com.apple.Preferences", "Settings", version, "System"),
            ("com.apple.mobileslideshow", "Photos", version, "System"),
        ];

        private int nextPort = 49152;
        private SauceStandIn? webDriverAgent;
        private int webDriverAgentPort;

        public int Id { get; } = id;

        public string Udid { get; } = udid;

        public bool DeveloperMode { get; private set; }

        public bool ScreenMirroring { get; private set; }

        public int SpringBoardRestarts { get; private set; }

        public bool ImageMounted { get; set; }

        /// <summary>Returns the handler of a device port, or null when nothing listens there.</summary>
        public Func<Stream, Task>? Handler(int port) => port switch
        {
            AppleDevices.LockdownClient.Port => this.Lockdown,
            8100 => this.WebDriverAgent,
            _ => this.started.TryRemove(port, out var service) ? this.Service(service) : null,
        };

        private Func<Stream, Task>? Service(string name) => name switch
        {
            AppleDevices.InstallationProxy.ServiceName => this.InstallationProxy,
            AppleDevices.AfcClient.ServiceName => this.Afc,
            AppleDevices.DeveloperModeService.ServiceName => this.DeveloperModeService,
            AppleDevices.ScreenMirrorSwitch.ServiceName => this.ScreenMirrorSwitch,
            AppleDevices.ImageMounter.ServiceName => this.ImageMounter,
            AppleDevices.ProcessControl.ServiceName => this.ProcessControl,
            _ => null,
        };

        private void Log(string message) => iOSDeviceStandIn.Log($"{this.Udid}: {message}");

        private NSDictionary Values() => new()
        {
            { "UniqueDeviceID", this.Udid },
            { "DeviceName", name },
            { "ProductVersion", version },
            { "ProductType", "iPhone14,2" },
            { "DeviceClass", "iPhone" },
            { "BuildVersion", "21E236" },
            { "CPUArchitecture", "arm64e" },
            { "DeveloperModeStatus", this.DeveloperMode },
            { "ScreenMirroringEnabled", this.ScreenMirroring },
        };

        /// <summary>
        /// Requests are served here without a paired session or TLS, unlike lockdownd on a device,
        /// which requires StartSession with a pairing record before StartService and before most
        /// GetValue keys.
        /// </summary>
        private async Task Lockdown(Stream stream)
        {
            while (await ReadPlist(stream) is { } request)
            {
                var kind = request["Request"].ToString()!;
                var reply = new NSDictionary { { "Request", kind } };
                switch (kind)
                {
                    case "QueryType":
                        reply.Add("Type", "com.apple.mobile.lockdown");
                        break;
                    case "GetValue":
                        // Any Domain in the request is ignored, so every GetValue reads this one
                        // flat set of values, unlike lockdownd, whose keys are split by domain.
                        var values = this.Values();
                        if (!request.TryGetValue("Key", out var key))
                        {
                            reply.Add("Value", values);
                        }
                        else if (values.TryGetValue(key.ToString()!, out var value))
                        {
                            reply.Add("Key", key);
                            reply.Add("Value", value);
                        }
                        else
                        {
                            reply.Add("Error", "MissingValue");
                        }

                        break;
                    case "StartService" when this.Service(request["Service"].ToString()!) is null:
                        reply.Add("Error", "InvalidService");
                        break;
                    case "StartService":
                        var service = request["Service"].ToString()!;
                        var port = Interlocked.Increment(ref this.nextPort);
                        this.started[port] = service;
                        reply.Add("Service", service);
                        reply.Add("Port", port);
                        this.Log($"lockdown: started {service} on port {port}");
                        break;
                    default:
                        reply.Add("Error", "InvalidRequest");
                        break;
                }

                await WritePlist(stream, reply);
            }
        }

        private async Task InstallationProxy(Stream stream)
        {
            var request = (await ReadPlist(stream))!;
            var command = request["Command"].ToString();
            async Task Progress(params string[] steps)
            {
                for (int i = 0; i < steps.Length; i++)
                {
                    await WritePlist(stream, new NSDictionary { { "Status", steps[i] }, { "PercentComplete", (i + 1) * 100 / (steps.Length + 1) } });
                }

                await WritePlist(stream, new NSDictionary { { "Status", "Complete" } });
            }

            if (command == "Browse")
            {
                var type = ((NSDictionary)request["ClientOptions"]).TryGetValue("ApplicationType", out var value) ? value.ToString() : "Any";
                NSArray list;
                lock (this.applications)
                {
                    list = new NSArray(this.applications.Where(a => type == "Any" || a.Type == type).Select(a => (NSObject)new NSDictionary
                    {
                        { "CFBundleIdentifier", a.Id },
                        { "CFBundleDisplayName", a.Name },
                        { "CFBundleShortVersionString", a.Version },
                        { "ApplicationType", a.Type },
                    }).ToArray());
                }

                await WritePlist(stream, new NSDictionary { { "Status", "BrowsingApplications" }, { "CurrentIndex", 0 }, { "CurrentAmount", list.Count }, { "Total", list.Count }, { "CurrentList", list } });
                await WritePlist(stream, new NSDictionary { { "Status", "Complete" } });
            }
            else if (command == "Install")
            {
                var path = request["PackagePath"].ToString()!.TrimStart('/');
                var info = this.files.TryGetValue(path, out var package) ? ReadInfo(package) : null;
                if (info is null)
                {
                    await WritePlist(stream, new NSDictionary { { "Error", "PackageInspectionFailed" }, { "ErrorDescription", $"{path} is not a staged package with Payload/*.app/Info.plist" } });
                    return;
                }

                string? Text(string key) => info.TryGetValue(key, out var value) ? value.ToString() : null;
                var app = (Id: Text("CFBundleIdentifier")!, Name: Text("CFBundleDisplayName") ?? Text("CFBundleName") ?? Text("CFBundleIdentifier")!, Version: Text("CFBundleShortVersionString") ?? Text("CFBundleVersion") ?? "1.0", Type: "User");
                await Progress("CreatingStagingDirectory", "ExtractingPackage", "InspectingPackage", "InstallingApplication");
                lock (this.applications)
                {
                    this.applications.RemoveAll(a => a.Id == app.Id);
                    this.applications.Add(app);
                }

                this.Log($"installed {app.Id} {app.Version} from {path}");
            }
            else if (command == "Uninstall")
            {
                var bundleId = request["ApplicationIdentifier"].ToString()!;
                await Progress("RemovingApplication");
                lock (this.applications)
                {
                    this.applications.RemoveAll(a => a.Id == bundleId);
                }

                this.Log($"uninstalled {bundleId}");
            }
            else
            {
                await WritePlist(stream, new NSDictionary { { "Error", "UnknownCommand" } });
            }
        }

        /// <summary>Reads Payload/*.app/Info.plist of a package, or null.</summary>
        private static NSDictionary? ReadInfo(byte[] package)
        {
            try
            {
                using var zip = new ZipArchive(new MemoryStream(package));
                var entry = zip.Entries.FirstOrDefault(e => Regex.IsMatch(e.FullName, @"^Payload/[^/]+\.app/Info\.plist$"));
                using var content = new MemoryStream();
                entry?.Open().CopyTo(content);
                return entry is null ? null : PropertyListParser.Parse(content.ToArray()) as NSDictionary;
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        /// <summary>AFC: MakeDir, FileOpen, FileWrite and FileClose on an in-memory media folder.</summary>
        private async Task Afc(Stream stream)
        {
            var open = new Dictionary<ulong, (string Path, MemoryStream Content)>();
            var header = new byte[40];
            // Only MakeDir, FileOpen, FileWrite and FileClose are handled, and MakeDir records
            // nothing; reads, directory listings and every other AFC operation get a nonzero
            // status instead of being carried out, and the open mode of FileOpen is ignored.
            while (await stream.ReadAtLeastAsync(header, 40, false) == 40)
            {
                var rest = new byte[BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(8)) - 40];
                await stream.ReadExactlyAsync(rest);
                var headerLength = (int)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(16)) - 40;
                var operation = BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(32));
                ulong status = 0, replyOperation = 1, handle = 0;
                switch (operation)
                {
                    case 9:
                        break;
                    case 13:
                        handle = (ulong)open.Count + 1;
                        open[handle] = (Encoding.UTF8.GetString(rest, 8, headerLength - 9).TrimStart('/'), new MemoryStream());
                        (replyOperation, status) = (14, handle);
                        break;
                    case 16 when open.TryGetValue(BinaryPrimitives.ReadUInt64LittleEndian(rest), out var file):
                        file.Content.Write(rest, headerLength, rest.Length - headerLength);
                        break;
                    case 20 when open.Remove(BinaryPrimitives.ReadUInt64LittleEndian(rest), out var file):
                        this.files[file.Path] = file.Content.ToArray();
                        this.Log($"afc: wrote {file.Path} ({file.Content.Length} bytes)");
                        break;
                    default:
                        status = 7;
                        break;
                }

                var reply = new byte[48];
                "CFA6LPAA"u8.CopyTo(reply);
                BinaryPrimitives.WriteUInt64LittleEndian(reply.AsSpan(8), 48);
                BinaryPrimitives.WriteUInt64LittleEndian(reply.AsSpan(16), 48);
                header.AsSpan(24, 8).CopyTo(reply.AsSpan(24));
                BinaryPrimitives.WriteUInt64LittleEndian(reply.AsSpan(32), replyOperation);
                BinaryPrimitives.WriteUInt64LittleEndian(reply.AsSpan(40), status);
                await stream.WriteAsync(reply);
            }
        }

        private async Task DeveloperModeService(Stream stream)
        {
            var action = ((NSNumber)(await ReadPlist(stream))!["action"]).ToInt();
            this.Log($"developer mode: action {action}");
            this.DeveloperMode |= action is 1 or 2;
            await WritePlist(stream, action is >= 0 and <= 2 ? new NSDictionary { { "success", true } } : new NSDictionary { { "Error", $"Unknown action {action}" } });
        }

        private async Task ScreenMirrorSwitch(Stream stream)
        {
            await ReadPlist(stream);
            this.ScreenMirroring = true;
            this.Log("switched to the screen-mirroring configuration");
            await WritePlist(stream, new NSDictionary { { "Enabled", true } });
        }

        /// <summary>Stops the WebDriverAgent hub.</summary>
        internal void Stop() => this.webDriverAgent?.Dispose();

        /// <summary>WebDriverAgent: the Sauce stand-in's WebDriver hub (no credentials, no prefix), started on first use.</summary>
        private async Task WebDriverAgent(Stream stream)
        {
            // The hub is started on the first connection to device port 8100, whereas on a device
            // WebDriverAgent only listens after it has been launched as an XCTest run.
            lock (this.started)
            {
                if (this.webDriverAgent is null)
                {
                    this.webDriverAgent = new SauceStandIn(anonymous: true);
                    this.webDriverAgentPort = this.webDriverAgent.Start(0, string.Empty);
                    this.Log($"WebDriverAgent: the WebDriver hub on 127.0.0.1:{this.webDriverAgentPort}");
                }
            }

            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, this.webDriverAgentPort);
            using var hub = client.GetStream();
            await Task.WhenAny(stream.CopyToAsync(hub), hub.CopyToAsync(stream));
        }

        /// <summary>Image mounter: LookupImage, ReceiveBytes (then the image) and MountImage of a Developer image.</summary>
        private async Task ImageMounter(Stream stream)
        {
            var received = 0;
            while (await ReadPlist(stream) is { } request)
            {
                var reply = new NSDictionary { { "Status", "Complete" } };
                switch (request["Command"].ToString())
                {
                    case "LookupImage":
                        reply.Add("ImageSignature", new NSArray(this.ImageMounted ? [new NSData(new byte[16])] : []));
                        break;
                    case "ReceiveBytes":
                        received = ((NSNumber)request["ImageSize"]).ToInt();
                        await WritePlist(stream, new NSDictionary { { "Status", "ReceiveBytesAck" } });
                        await stream.ReadExactlyAsync(new byte[received]);
                        break;
                    // Any received image is mounted without checking an ImageSignature, unlike the
                    // device's image mounter, which verifies the signature before it mounts.
                    case "MountImage" when received > 0:
                        this.ImageMounted = true;
                        this.Log($"mounted the developer disk image ({received} bytes)");
                        break;
                    default:
                        reply = new NSDictionary { { "Error", "ImageMountFailed" } };
                        break;
                }

                await WritePlist(stream, reply);
            }
        }

        private async Task ProcessControl(Stream stream)
        {
            var request = (await ReadPlist(stream))!;
            var bundleId = request["BundleIdentifier"].ToString();
            var restart = request.TryGetValue("KillExisting", out var kill) && ((NSNumber)kill).ToBool();
            if (bundleId == "com.apple.springboard" && restart)
            {
                this.SpringBoardRestarts++;
            }

            this.Log($"process control: {(restart ? "restarted" : "launched")} {bundleId}");
            await WritePlist(stream, new NSDictionary { { "Pid", 100 + this.SpringBoardRestarts } });
        }
    }
}
