/*
 * Serves a Citrix published application as a VNC screen by polling screenshots and forwarding
 * input. Connect parses the resolution, creates the ICA Client Object through its ProgID, sets its
 * properties, connects, waits up to LogonTimeout for a session and takes the first screenshot;
 * only then does Poll start refreshing the framebuffer on a timer. HandlePointer and HandleKey
 * send input through the session's Mouse and Keyboard and do nothing while no session is held.
 * Disconnect stops Poll, logs off, releases the COM object and deletes the screenshot file; a
 * failed Connect calls it too.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Keysight.Gateways.Screenshot;
using Keysight.Vnc.RemoteViewing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Keysight.Gateways.Citrix
{
    /// <summary>
    /// Serves a published application of a Citrix session, driven through the ICA Client Object of the
    /// Citrix Workspace client (late-bound COM) and its simulation API (Session.Keyboard, Session.Mouse and
    /// Session.CreateFullScreenShot), which <c>epgw setup citrix</c> enables.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class CitrixVncConnection : VncConnection
    {
        /// <summary>
        /// The ProgID of the ICA Client Object.
        /// </summary>
        public const string ProgId = "Citrix.ICAClient";

        // ICO's OutputMode enumeration: 2 is OutputModeWindowless (the session is rendered off screen).
        private const int OutputModeWindowless = 2;

        /// <summary>
        /// Two minutes from the ICA Connect call until IsConnected is true and a Session exists.
        /// </summary>
        private static readonly TimeSpan LogonTimeout = TimeSpan.FromMinutes(2);
        private readonly CitrixOptions options;
        private readonly ILogger<CitrixVncConnection> logger;
        private readonly IHostApplicationLifetime lifetime;
        /// <summary>
        /// One screenshot file per process, named by process ID, so two gateway processes on one
        /// machine do not write the same file.
        /// </summary>
        private readonly string screenshotPath = Path.Combine(Path.GetTempPath(), $"epgw-citrix-{Environment.ProcessId}.bmp");
        private readonly CancellationTokenSource stopping = new();
        /// <summary>
        /// Late-bound COM objects for the ICA client and its simulation session; Disconnect sets
        /// both to null, which input handlers and Poll treat as not connected.
        /// </summary>
        private dynamic? client;
        private dynamic? session;
        private VncFramebuffer? framebuffer;
        /// <summary>
        /// The VNC button mask of the previous pointer event, compared with the next one to find
        /// pressed and released buttons.
        /// </summary>
        private int buttons;
        /// <summary>
        /// Starts completed so that Disconnect can await it even when Connect failed before Poll
        /// began.
        /// </summary>
        private Task polling = Task.CompletedTask;

        /// <summary>
        /// Initializes a new instance of the <see cref="CitrixVncConnection"/> class.
        /// </summary>
        public CitrixVncConnection(CitrixOptions options, ILogger<CitrixVncConnection> logger, IHostApplicationLifetime lifetime)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
        }

        /// <inheritdoc/>
        public override string Name => this.options.ConnectionDisplayName ?? this.options.ConnectionName ?? "citrix";

        /// <summary>
        /// Creates the ICA Client Object, starts <see cref="CitrixOptions.Application"/> from <see cref="CitrixOptions.Storefront"/>
        /// windowless at <see cref="CitrixOptions.ScreenResolution"/>, waits for the logon and takes the first screenshot.
        /// </summary>
        public override async Task Connect(CancellationToken cancellationToken)
        {
            // Defaults to 1600x900; the separator may be x or X, so "1920X1080" gives 1920 by
            // 1080, while "1920x1080x32" has three parts and is rejected.
            var resolution = (this.options.ScreenResolution ?? "1600x900").Split('x', 'X');
            if (resolution.Length != 2 || !int.TryParse(resolution[0], out var width) || !int.TryParse(resolution[1], out var height))
            {
                throw new InvalidOperationException($"The screen resolution '{this.options.ScreenResolution}' is not of the form WIDTHxHEIGHT.");
            }

            // The Workspace client registers a 32-bit in-process object, so a 64-bit process finds no class.
            var notInstalled = $"The Citrix Workspace client is not installed: {ProgId} is not registered for this {(Environment.Is64BitProcess ? 64 : 32)}-bit process.";
            // GetTypeFromProgID returns null for an unregistered ProgID, and CreateInstance can
            // still fail with COMException; both give the same not-installed message.
            var type = Type.GetTypeFromProgID(ProgId) ?? throw new InvalidOperationException(notInstalled);
            try
            {
                this.client = Activator.CreateInstance(type)!;
            }
            catch (COMException ex)
            {
                throw new InvalidOperationException(notInstalled, ex);
            }

            var client = this.client;
            // An absolute URL is reduced to its authority, the host plus any non-default port; a
            // value that is not an absolute URI, such as a bare host name, is used as written.
            var server = Uri.TryCreate(this.options.Storefront, UriKind.Absolute, out var storefront) ? storefront.Authority : this.options.Storefront;
            client.Address = server;
            client.SetProp("BrowserProtocol", "HTTPonTCP");
            client.SetProp("HttpBrowserAddress", server);
            client.Application = this.options.Application;
            // The "#" prefix makes the initial program the published application of that name
            // rather than a command line.
            client.InitialProgram = "#" + this.options.Application;
            client.Launch = true;
            client.Username = this.options.Username;
            client.SetProp("Password", this.options.Password ?? string.Empty);
            client.DesiredHRes = width;
            client.DesiredVRes = height;
            // Windowless output renders the session off screen, so screens come only from the
            // simulation API's screenshots.
            client.OutputMode = OutputModeWindowless;

            this.logger.LogInformation("Starting {Application} from {Storefront} as {Username}", this.options.Application, server, this.options.Username);
            client.Connect();

            // The session object of the simulation API is there once the logon has completed.
            try
            {
                var deadline = DateTime.UtcNow + LogonTimeout;
                // Polled every 250 ms: the loop ends once the client reports connected and has a
                // Session object, while a nonzero GetLastError or a passed deadline throws with
                // the client's error message or the timeout.
                while (!(bool)client.IsConnected() || client.Session is null)
                {
                    int error = client.GetLastError();
                    if (error != 0 || DateTime.UtcNow > deadline)
                    {
                        var reason = error != 0 ? (string)client.GetErrorMessage(error) : $"no logon within {LogonTimeout.TotalSeconds} seconds";
                        throw new InvalidOperationException($"The Citrix session of '{this.options.Application}' on '{server}' failed to connect: {reason}.");
                    }

                    // Cancellation throws here, and the catch below still disconnects before
                    // rethrowing it.
                    await Task.Delay(250, cancellationToken).ConfigureAwait(false);
                }

                this.session = client.Session;
                // The first screenshot is taken inside the try, so Capture has a framebuffer once
                // Connect returns, and a screenshot error also disconnects.
                this.UpdateFramebuffer();
            }
            catch
            {
                // Cleanup uses its own token because the caller's may be the one that was just
                // cancelled.
                await this.Disconnect(CancellationToken.None).ConfigureAwait(false);
                throw;
            }

            // Poll starts only after a successful connect and runs until Disconnect cancels
            // stopping.
            this.polling = this.Poll(this.stopping.Token);
        }

        /// <summary>
        /// Stops taking screenshots, logs the session off and releases the ICA Client Object.
        /// </summary>
        public override async Task Disconnect(CancellationToken cancellationToken)
        {
            await this.stopping.CancelAsync().ConfigureAwait(false);
            // SuppressThrowing keeps a faulted or cancelled Poll from stopping the cleanup below.
            await this.polling.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

            // The fields are cleared before logging off, so input handlers and Poll see no client
            // or session from here on; a second Disconnect returns at the null check.
            object? client = this.client;
            if (client is null)
            {
                return;
            }

            this.client = null;
            this.session = null;
            try
            {
                ((dynamic)client).Logoff();
            }
            catch (COMException ex)
            {
                this.logger.LogWarning("Could not log off the Citrix session: {Message}", ex.Message);
            }

            // FinalReleaseComObject drops every reference the runtime wrapper holds, releasing the
            // ICA object now rather than at finalization.
            Marshal.FinalReleaseComObject(client);
            // File.Delete does not throw when the screenshot file was never written.
            File.Delete(this.screenshotPath);
        }

        /// <inheritdoc/>
        public override VncFramebuffer Capture() => this.framebuffer ?? throw new InvalidOperationException("The Citrix session is not connected.");

        /// <inheritdoc/>
        public override void HandlePointer(int x, int y, int buttonMask)
        {
            var mouse = this.session?.Mouse;
            if (mouse is null)
            {
                return;
            }

            // XOR gives the buttons that changed: a previous mask 1 and a new mask 4 give 5, so
            // below left goes up and right goes down.
            var changed = this.buttons ^ buttonMask;
            this.buttons = buttonMask;
            try
            {
                // ICO's MouseButton values: left 1, right 2, middle 4; VNC's mask bits: left 1, middle 2, right 4.
                mouse.SendMouseMove(ToIcoButtons(buttonMask), 0, x, y);
                // The move is sent first with the buttons now held, then one down or up per
                // changed bit, in the order left, middle, right.
                foreach (var bit in new[] { 1, 2, 4 }.Where(bit => (changed & bit) != 0))
                {
                    if ((buttonMask & bit) != 0)
                    {
                        mouse.SendMouseDown(ToIcoButtons(bit), 0, x, y);
                    }
                    else
                    {
                        mouse.SendMouseUp(ToIcoButtons(bit), 0, x, y);
                    }
                }
            }
            catch (COMException ex)
            {
                this.logger.LogWarning("Could not send pointer input to the Citrix session: {Message}", ex.Message);
            }
        }

        /// <inheritdoc/>
        public override void HandleKey(bool down, uint keySym)
        {
            var keyboard = this.session?.Keyboard;
            // Keysyms without a virtual-key code, and keys before a session exists, are dropped.
            if (keyboard is null || ToVirtualKey(keySym) is not { } key)
            {
                return;
            }

            try
            {
                // Press and release go separately, so modifiers such as Shift stay down in the
                // session until the VNC client releases them.
                if (down)
                {
                    keyboard.SendKeyDown(key);
                }
                else
                {
                    keyboard.SendKeyUp(key);
                }
            }
            catch (COMException ex)
            {
                this.logger.LogWarning("Could not send key input to the Citrix session: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Returns the Windows virtual-key code (US layout) of an X11 keysym, or null when it has none.
        /// </summary>
        public static int? ToVirtualKey(uint keySym) => keySym switch
        {
            >= 'a' and <= 'z' => (int)keySym - 0x20,
            >= 'A' and <= 'Z' or >= '0' and <= '9' or ' ' => (int)keySym,
            >= 0x21 and <= 0x7e => ")!@#$%^&*(".IndexOf((char)keySym) is var digit && digit >= 0 ? '0' + digit : ToOemKey((char)keySym),
            >= 0xffbe and <= 0xffc9 => 0x70 + (int)(keySym - 0xffbe), // F1-F12
            0xff08 => 0x08, // BackSpace
            0xff09 => 0x09, // Tab
            0xff0d or 0xff8d => 0x0d, // Return, KP_Enter
            0xff13 => 0x13, // Pause
            0xff1b => 0x1b, // Escape
            0xff50 => 0x24, // Home
            >= 0xff51 and <= 0xff54 => 0x25 + (int)(keySym - 0xff51), // Left, Up, Right, Down
            0xff55 => 0x21, // Page_Up
            0xff56 => 0x22, // Page_Down
            0xff57 => 0x23, // End
            0xff63 => 0x2d, // Insert
            0xffff => 0x2e, // Delete
            0xffe1 or 0xffe2 => 0x10, // Shift
            0xffe3 or 0xffe4 => 0x11, // Control
            0xffe9 or 0xffea or 0xffe7 or 0xffe8 => 0x12, // Alt, Meta
            0xffeb => 0x5b, // Super_L
            0xffec => 0x5c, // Super_R
            _ => null,
        };

        // The US-layout OEM keys in pairs (unshifted, shifted): ;: =+ ,< -_ .> /? `~ are 0xBA-0xC0, [{ \| ]} '" are 0xDB-0xDE.
        private static int? ToOemKey(char c) => ";:=+,<-_.>/?`~[{\\|]}'\"".IndexOf(c) switch
        {
            < 0 => null,
            var i and < 14 => 0xba + (i / 2),
            var i => 0xdb + ((i - 14) / 2),
        };

        /// <summary>
        /// Swaps VNC's middle (2) and right (4) bits into ICO's order while left stays 1; mask 4
        /// (right) gives 2, and mask 6 gives 4 | 2 = 6.
        /// </summary>
        private static int ToIcoButtons(int vncMask) => (vncMask & 1) | ((vncMask & 2) << 1) | ((vncMask & 4) >> 1);

        private void UpdateFramebuffer()
        {
            // The simulation API saves the screenshot to a file, which is read back and decoded
            // into a new framebuffer that replaces the previous one.
            var screenshot = this.session!.CreateFullScreenShot();
            screenshot.Filename = this.screenshotPath;
            screenshot.Save();
            using var stream = File.OpenRead(this.screenshotPath);
            this.framebuffer = ScreenshotVncConnection.Decode(stream);
        }

        /// <summary>
        /// Takes a screenshot every <see cref="CitrixOptions.ScreenshotInterval"/> milliseconds until stopped or the session ends.
        /// </summary>
        private async Task Poll(CancellationToken cancellationToken)
        {
            // A ScreenshotInterval of zero or less means 400 ms.
            var interval = TimeSpan.FromMilliseconds(this.options.ScreenshotInterval > 0 ? this.options.ScreenshotInterval : 400);
            while (!cancellationToken.IsCancellationRequested)
            {
                // SuppressThrowing lets a cancelled delay finish quietly; the check below then
                // ends the loop.
                await Task.Delay(interval, cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                try
                {
                    var client = this.client;
                    if (cancellationToken.IsCancellationRequested || client is null)
                    {
                        return;
                    }

                    // When the session ends, the whole host application is stopped, not only this
                    // connection.
                    if (!(bool)client.IsConnected())
                    {
                        this.logger.LogError("The Citrix session of {Application} has ended.", this.options.Application);
                        this.lifetime.StopApplication();
                        return;
                    }

                    this.UpdateFramebuffer();
                }
                catch (Exception ex) when (ex is COMException or IOException or InvalidDataException)
                {
                    // Failures of these kinds are logged and the next interval tries again; any
                    // other exception ends Poll, and Disconnect's await ignores it.
                    this.logger.LogWarning("Could not take a screenshot of the Citrix session: {Message}", ex.Message);
                }
            }
        }
    }
}
