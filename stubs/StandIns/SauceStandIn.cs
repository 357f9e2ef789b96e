// Stand-in for the Sauce Labs hosts of a data center (ondemand WebDriver hub and api REST API): W3C WebDriver
// sessions that draw a generated screen reflecting the actions they receive, app storage, real device status and jobs.
// Its WebDriver hub also stands in for an Appium server (the appium verb: no credentials, routes without a prefix).
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIns;

/// <summary>
/// The <c>sauce</c> verb: <c>sauce [--port N] [--prefix P] [--user U --apiKey K] [--size WxH]</c>; port 0 picks a free port.
/// The WebDriver routes are served under the prefix (<c>/wd/hub</c>; <c>""</c> for none).
/// </summary>
/// <param name="anonymous">Whether requests without credentials are accepted, as a local WebDriver server does.</param>
public sealed class SauceStandIn(bool anonymous = false) : IDisposable
{
    /// <summary>Writes JSON without escaping '+' and other HTML-sensitive characters (base64 screenshots stay readable).</summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>The sessions by id, kept after deletion as completed jobs.</summary>
    private readonly ConcurrentDictionary<string, Session> sessions = new();

    /// <summary>The app storage: file id to (name, size, upload time).</summary>
    private readonly ConcurrentDictionary<string, (string Name, long Size, long Uploaded)> storage = new();

    /// <summary>Real devices and the states they report, one per status request; the last one stays.</summary>
    private readonly ConcurrentDictionary<string, Queue<string>> devices = new();

    private string? expectedAuthorization;
    private string prefix = string.Empty;
    private HttpListener? listener;
    private int width = 320, height = 240;

    /// <summary>
    /// Serves until the process is stopped; returns 1 on bad arguments.
    /// </summary>
    public int Run(string[] args)
    {
        int port = anonymous ? 4723 : 4444;
        var prefix = anonymous ? string.Empty : "/wd/hub";
        string? user = null, apiKey = null;
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"Missing value for {args[i]}");
                switch (args[i])
                {
                    case "--port": port = int.Parse(Value(), CultureInfo.InvariantCulture); break;
                    case "--prefix": prefix = Value(); break;
                    case "--user": user = Value(); break;
                    case "--apiKey": apiKey = Value(); break;
                    case "--size":
                        var size = Value().Split('x');
                        (this.width, this.height) = (int.Parse(size[0], CultureInfo.InvariantCulture), int.Parse(size[1], CultureInfo.InvariantCulture));
                        break;
                    default: throw new ArgumentException($"Unexpected argument '{args[i]}'");
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException or IndexOutOfRangeException)
        {
            Console.Error.WriteLine($"sauce: {ex.Message}");
            Console.Error.WriteLine("Usage: sauce [--port N] [--prefix P] [--user U --apiKey K] [--size WxH]");
            return 1;
        }

        // Without --user any Basic credentials are accepted.
        this.expectedAuthorization = user is null ? null : "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{apiKey}"));
        Console.WriteLine($"Listening on http://127.0.0.1:{this.Start(port, prefix)}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>
    /// Serves in the background on 127.0.0.1:<paramref name="port"/> (0 picks a free port), with the WebDriver
    /// routes under <paramref name="prefix"/> (for example <c>/wd/hub</c>, or <c>""</c>); returns the port.
    /// </summary>
    public int Start(int port, string prefix)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        this.prefix = prefix.Trim('/').Length == 0 ? string.Empty : "/" + prefix.Trim('/');
        this.storage["a1b2c3d4-0000-4000-8000-000000000001"] = ("demo.apk", 1024, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        this.devices["iPhone_12_real"] = new(["AVAILABLE"]);
        this.devices["Google_Pixel_5_real"] = new(["IN_USE", "CLEANING", "AVAILABLE"]);

        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        var listener = this.listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = await listener.GetContextAsync();
                    _ = Task.Run(() => this.Handle(context));
                }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
                {
                    return;
                }
            }
        });
        return port;
    }

    /// <summary>
    /// Stops serving.
    /// </summary>
    public void Dispose() => this.listener?.Close();

    private static void Log(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");

    private async Task Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        int status = 200;
        JsonNode? answer;
        try
        {
            if (!anonymous && (this.expectedAuthorization is null ? request.Headers["Authorization"]?.StartsWith("Basic ", StringComparison.Ordinal) != true : request.Headers["Authorization"] != this.expectedAuthorization))
            {
                (status, answer) = (401, Error("unauthorized", "Basic credentials (user and access key) are required."));
            }
            else
            {
                using var body = new MemoryStream();
                await request.InputStream.CopyToAsync(body);
                (status, answer) = this.Route(request, path, body.ToArray());
            }
        }
        catch (Exception ex)
        {
            (status, answer) = (500, Error("unknown error", ex.Message));
        }

        Log($"{request.HttpMethod} {path}{request.Url.Query} -> {status}");
        var bytes = Encoding.UTF8.GetBytes(answer?.ToJsonString(JsonOptions) ?? "null");
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private static JsonObject Error(string error, string message) => new() { ["value"] = new JsonObject { ["error"] = error, ["message"] = message } };

    private static JsonObject Value(JsonNode? value) => new() { ["value"] = value };

    private (int Status, JsonNode? Answer) Route(HttpListenerRequest request, string path, byte[] content)
    {
        var method = request.HttpMethod;
        var body = Encoding.UTF8.GetString(content);
        if (path == this.prefix + "/session" && method == "POST")
        {
            return (200, Value(this.NewSession(body)));
        }

        var match = Regex.Match(path, $"^{Regex.Escape(this.prefix)}/session/([^/]+)(/.*)?$");
        if (match.Success)
        {
            if (!this.sessions.TryGetValue(match.Groups[1].Value, out var session) || session.Deleted)
            {
                return (404, Error("invalid session id", $"No active session with id {match.Groups[1].Value}"));
            }

            lock (session)
            {
                return this.SessionCommand(session, method, match.Groups[2].Value, body);
            }
        }

        if (Regex.IsMatch(path, "^/rest/v1/[^/]+/jobs$") && method == "GET")
        {
            return (200, new JsonArray(this.sessions.Values.OrderByDescending(s => s.Created).Select(s => (JsonNode)new JsonObject
            {
                ["id"] = s.Id,
                ["status"] = s.Deleted ? "complete" : "in progress",
                ["creation_time"] = s.Created,
            }).ToArray()));
        }

        if (path == "/v1/storage/files" && method == "GET")
        {
            var name = request.QueryString["name"];
            var items = this.storage.Where(f => name is null || f.Value.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            var array = new JsonArray(items.Select(f => (JsonNode)StorageItem(f.Key, f.Value)).ToArray());
            return (200, new JsonObject { ["items"] = array, ["links"] = new JsonObject(), ["page"] = 1, ["per_page"] = 25, ["total_items"] = array.Count });
        }

        if (path.StartsWith("/v1/storage/files/", StringComparison.Ordinal) && method == "DELETE")
        {
            var id = path["/v1/storage/files/".Length..];
            return this.storage.TryRemove(id, out var file)
                ? (200, new JsonObject { ["item"] = StorageItem(id, file) })
                : (404, new JsonObject { ["code"] = 404, ["title"] = "Not Found", ["detail"] = $"File {id} not found" });
        }

        if (path == "/v1/storage/upload" && method == "POST")
        {
            var parts = ParseMultipart(request.ContentType ?? string.Empty, content);
            if (!parts.TryGetValue("payload", out var payload))
            {
                return (400, new JsonObject { ["code"] = 400, ["title"] = "Bad Request", ["detail"] = "No payload part" });
            }

            var name = parts.TryGetValue("name", out var nameBytes) ? Encoding.UTF8.GetString(nameBytes) : "app";
            var id = Guid.NewGuid().ToString();
            this.storage[id] = (name, payload.Length, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            Log($"storage: uploaded {name} ({payload.Length} bytes) as {id}");
            return (201, new JsonObject { ["item"] = StorageItem(id, this.storage[id]) });
        }

        if (path == "/v1/rdc/devices/status" && method == "GET")
        {
            return (200, new JsonObject
            {
                ["devices"] = new JsonArray(this.devices.Select(d => (JsonNode)new JsonObject
                {
                    ["descriptor"] = d.Key,
                    ["state"] = NextState(d.Value),
                    ["inUseBy"] = new JsonArray(),
                    ["isPrivateDevice"] = false,
                }).ToArray()),
            });
        }

        return (404, Error("unknown command", $"{method} {path} is not served by this stand-in"));
    }

    private static string NextState(Queue<string> states)
    {
        lock (states)
        {
            return states.Count > 1 ? states.Dequeue() : states.Peek();
        }
    }

    private static JsonObject StorageItem(string id, (string Name, long Size, long Uploaded) file) => new()
    {
        ["id"] = id,
        ["name"] = file.Name,
        ["size"] = file.Size,
        ["upload_timestamp"] = file.Uploaded,
        ["kind"] = file.Name.EndsWith(".apk", StringComparison.OrdinalIgnoreCase) ? "android" : file.Name.EndsWith(".ipa", StringComparison.OrdinalIgnoreCase) ? "ios" : "other",
    };

    /// <summary>
    /// Creates a session from the W3C capabilities (alwaysMatch merged with the first firstMatch).
    /// </summary>
    private JsonObject NewSession(string body)
    {
        var requested = JsonNode.Parse(body)?["capabilities"];
        var capabilities = requested?["alwaysMatch"]?.DeepClone().AsObject() ?? new JsonObject();
        // Only the first firstMatch entry is merged, and it wins over alwaysMatch on a shared key,
        // with no matching; WebDriver tries each entry, rejects keys that appear in both, and
        // fails when none matches.
        foreach (var (key, value) in requested?["firstMatch"]?[0]?.AsObject() ?? new JsonObject())
        {
            capabilities[key] = value?.DeepClone();
        }

        // Devices report a window of half the screenshot size, as a screen with two pixels per point.
        var session = new Session(Guid.NewGuid().ToString("N"), capabilities.ContainsKey("appium:deviceName") ? 2 : 1);
        capabilities["setWindowRect"] = session.Scale == 1;
        this.sessions[session.Id] = session;
        Log($"session {session.Id}: created with {capabilities.ToJsonString()}");
        return new JsonObject { ["sessionId"] = session.Id, ["capabilities"] = capabilities };
    }

    private (int Status, JsonNode? Answer) SessionCommand(Session session, string method, string command, string body)
    {
        var json = string.IsNullOrEmpty(body) ? null : JsonNode.Parse(body);
        switch (method, command)
        {
            case ("DELETE", ""):
                session.Deleted = true;
                Log($"session {session.Id}: deleted after {session.Actions} actions");
                return (200, Value(null));
            case ("GET", "/screenshot"):
                return (200, Value(Convert.ToBase64String(this.Draw(session))));
            case ("GET", "/window/rect"):
                return (200, Value(new JsonObject { ["x"] = 0, ["y"] = 0, ["width"] = this.width / session.Scale, ["height"] = this.height / session.Scale }));
            case ("POST", "/url"):
                // Navigation only stores the URL and GET /url returns it as given, where a
                // WebDriver browser loads the page first.
                session.Url = (string?)json?["url"];
                Log($"session {session.Id}: navigate to {session.Url}");
                return (200, Value(null));
            case ("GET", "/url"):
                return (200, Value(session.Url ?? "about:blank"));
            case ("POST", "/location"):
                session.Location = ((double?)json?["location"]?["latitude"] ?? 0, (double?)json?["location"]?["longitude"] ?? 0);
                Log($"session {session.Id}: location set to {json?["location"]?.ToJsonString()}");
                return (200, Value(null));
            case ("GET", "/location"):
                return (200, Value(new JsonObject { ["latitude"] = session.Location?.Latitude, ["longitude"] = session.Location?.Longitude }));
            case ("POST", "/execute/sync"):
                // The script is logged but never run and the answer is always null, whereas
                // WebDriver's Execute Script returns the script's own return value.
                var script = (string?)json?["script"] ?? string.Empty;
                Log($"session {session.Id}: execute {(script.Length > 40 ? script[..40] + $"... ({script.Length} chars)" : script)}");
                return (200, Value(null));
            case ("POST", "/actions"):
                this.PerformActions(session, json?["actions"]?.AsArray() ?? []);
                return (200, Value(null));
            case ("DELETE", "/actions"):
                // Only the pressed buttons are cleared; WebDriver's Release Actions also releases
                // held keys, but here keyUp is ignored and Keys keeps every typed character, so
                // their bars stay in Draw.
                session.Buttons = 0;
                return (200, Value(null));
            default:
                return (404, Error("unknown command", $"{method} /session/{{id}}{command} is not served by this stand-in"));
        }
    }

    /// <summary>
    /// Applies pointer, wheel and key actions to the session's state and logs them.
    /// </summary>
    private void PerformActions(Session session, JsonArray sources)
    {
        foreach (var source in sources)
        {
            foreach (var action in source?["actions"]?.AsArray() ?? [])
            {
                var type = (string?)action?["type"];
                session.Actions++;
                switch (type)
                {
                    case "pointerMove":
                        // x and y are taken as viewport coordinates whatever the action's origin,
                        // so moves relative to the pointer or to an element land elsewhere than in
                        // WebDriver, and duration is ignored; with Scale 2 a move to (10, 15) sets
                        // Pointer to (20, 30).
                        session.Pointer = (((int?)action!["x"] ?? 0) * session.Scale, ((int?)action["y"] ?? 0) * session.Scale);
                        if (session.Buttons != 0)
                        {
                            session.Marks.Add((session.Pointer.X, session.Pointer.Y, false));
                        }

                        break;
                    case "pointerDown":
                        session.Buttons |= 1 << ((int?)action!["button"] ?? 0);
                        session.Marks.Add((session.Pointer.X, session.Pointer.Y, true));
                        break;
                    case "pointerUp":
                        session.Buttons &= ~(1 << ((int?)action!["button"] ?? 0));
                        break;
                    case "keyDown":
                        session.Keys.Add(((string?)action!["value"] ?? " ")[0]);
                        break;
                    case "scroll":
                        // Only deltaY is used, with the wheel action's x, y, deltaX and origin
                        // ignored; every 10 units shift the stripes in Draw by one step of x + y,
                        // so deltaY 160 moves them by a whole stripe of 16.
                        session.Scroll += (int?)action!["deltaY"] ?? 0;
                        break;
                }

                if (type != "pause")
                {
                    Log($"session {session.Id}: {source!["type"]} {action!.ToJsonString()}");
                }
            }
        }
    }

    /// <summary>
    /// Draws the session's screen: stripes tinted by the number of actions and shifted by scrolling, a white
    /// square per click, a dot per drag step, a crosshair at the pointer, a bar per typed key and a red
    /// location dot on a world map grid.
    /// </summary>
    private byte[] Draw(Session session)
    {
        int w = this.width, h = this.height;
        var rgb = new byte[w * h * 3];
        var hue = session.Actions * 37 % 360;
        void Set(int x, int y, (int R, int G, int B) c)
        {
            if (x >= 0 && y >= 0 && x < w && y < h)
            {
                (rgb[((y * w) + x) * 3], rgb[((y * w) + x) * 3 + 1], rgb[((y * w) + x) * 3 + 2]) = ((byte)c.R, (byte)c.G, (byte)c.B);
            }
        }

        void Fill(int x0, int y0, int fw, int fh, (int, int, int) c)
        {
            for (int y = y0; y < y0 + fh; y++)
            {
                for (int x = x0; x < x0 + fw; x++)
                {
                    Set(x, y, c);
                }
            }
        }

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                var stripe = ((x + y + (session.Scroll / 10)) / 16 % 2 + 2) % 2 == 0;
                Set(x, y, Hsv(hue, 0.5, stripe ? 0.9 : 0.7));
            }
        }

        Fill(0, 0, w, 3, (0, 0, 0));
        Fill(0, h - 3, w, 3, (0, 0, 0));
        Fill(0, 0, 3, h, (0, 0, 0));
        Fill(w - 3, 0, 3, h, (0, 0, 0));
        foreach (var (x, y, click) in session.Marks.TakeLast(200))
        {
            if (click)
            {
                Fill(x - 5, y - 5, 11, 11, (255, 255, 255));
                Fill(x - 3, y - 3, 7, 7, (0, 0, 160));
            }
            else
            {
                Fill(x - 1, y - 1, 3, 3, (0, 0, 160));
            }
        }

        for (int d = -10; d <= 10; d++)
        {
            Set(session.Pointer.X + d, session.Pointer.Y, (0, 0, 0));
            Set(session.Pointer.X, session.Pointer.Y + d, (0, 0, 0));
        }

        var keys = session.Keys.TakeLast(Math.Max(1, (w - 12) / 8)).ToList();
        for (int i = 0; i < keys.Count; i++)
        {
            Fill(6 + (i * 8), h - 24, 6, 16, Hsv(keys[i] * 47 % 360, 0.9, 0.5));
        }

        if (session.Location is { } location)
        {
            var (lx, ly) = ((int)((location.Longitude + 180) / 360 * w), (int)((90 - location.Latitude) / 180 * h));
            Fill(lx - 4, ly - 4, 9, 9, (220, 0, 0));
        }

        return Png.Encode(w, h, rgb);
    }

    private static (int R, int G, int B) Hsv(int hue, double saturation, double value)
    {
        double c = value * saturation, x = c * (1 - Math.Abs((hue / 60.0 % 2) - 1)), m = value - c;
        var (r, g, b) = (hue / 60) switch { 0 => (c, x, 0.0), 1 => (x, c, 0.0), 2 => (0.0, c, x), 3 => (0.0, x, c), 4 => (x, 0.0, c), _ => (c, 0.0, x) };
        return ((int)((r + m) * 255), (int)((g + m) * 255), (int)((b + m) * 255));
    }

    /// <summary>
    /// Splits a multipart/form-data body into its parts by field name.
    /// </summary>
    private static Dictionary<string, byte[]> ParseMultipart(string contentType, byte[] body)
    {
        var parts = new Dictionary<string, byte[]>();
        var boundary = Regex.Match(contentType, "boundary=\"?([^\";]+)\"?").Groups[1].Value;
        var text = Encoding.Latin1.GetString(body); // one char per byte, so indexes are byte offsets
        foreach (var part in text.Split("--" + boundary).Skip(1).Where(p => !p.StartsWith("--", StringComparison.Ordinal)))
        {
            var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            var name = Regex.Match(part[..Math.Max(0, split)], "name=\"?([^\";\r\n]+)\"?").Groups[1].Value;
            if (split >= 0 && name.Length > 0)
            {
                var content = part[(split + 4)..];
                parts[name] = Encoding.Latin1.GetBytes(content.EndsWith("\r\n", StringComparison.Ordinal) ? content[..^2] : content);
            }
        }

        return parts;
    }

    /// <summary>
    /// The state of one WebDriver session.
    /// </summary>
    private sealed class Session(string id, int scale)
    {
        public string Id { get; } = id;

        public int Scale { get; } = scale;

        public long Created { get; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        public bool Deleted { get; set; }

        public int Actions { get; set; }

        public (int X, int Y) Pointer { get; set; } = (20, 20);

        public int Buttons { get; set; }

        public int Scroll { get; set; }

        public List<(int X, int Y, bool Click)> Marks { get; } = [];

        public List<char> Keys { get; } = [];

        public string? Url { get; set; }

        public (double Latitude, double Longitude)? Location { get; set; }
    }
}
