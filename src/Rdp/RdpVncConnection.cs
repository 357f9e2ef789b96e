/*
 * Runs a FreeRDP 2 client session on a dedicated background thread and exposes it as a
 * VncConnection. Connect starts the thread, which configures the settings, connects, requests a
 * full refresh and then loops over FreeRDP's event handles; Connect completes once painting
 * settles. Capture copies the GDI buffer under frameLock, which the thread also holds while
 * processing events and during teardown. Pointer and key calls are queued as actions that the loop
 * runs after a WinPR event wakes it. When the session ends without Disconnect, the host
 * application is stopped.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Keysight.Vnc.RemoteViewing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using static Keysight.Gateways.Rdp.FreeRdpNative;

namespace Keysight.Gateways.Rdp
{
    /// <summary>
    /// A remote desktop session driven by FreeRDP 2's client library: FreeRDP's GDI draws into a BGRA buffer that
    /// <see cref="Capture"/> returns, and pointer and key events go to the server. Every FreeRDP call runs on one thread.
    /// </summary>
    public class RdpVncConnection : VncConnection
    {
        /// <summary>
        /// The delegate sits in a static field so the function pointer given to WLog stays valid
        /// for the life of the process.
        /// </summary>
        private static readonly LogCallback LogMessage = OnLogMessage;
        /// <summary>
        /// Shared by all connections: each Connect overwrites it, so FreeRDP messages go to the
        /// latest connection's logger.
        /// </summary>
        private static ILogger? logSink;
        /// <summary>
        /// Becomes 1 on the first RouteLog call, through Interlocked.Exchange.
        /// </summary>
        private static int logRouted;

        private readonly RdpOptions options;
        private readonly ILogger logger;
        private readonly IHostApplicationLifetime? lifetime;
        private readonly int scale;
        /// <summary>
        /// Holds actions to run with the context's input pointer. Any thread may enqueue, but only
        /// Loop dequeues, on the FreeRDP thread.
        /// </summary>
        private readonly ConcurrentQueue<Action<IntPtr>> input = new();
        /// <summary>
        /// Guards the GDI structure. It is held by Capture, OnPostConnect, each event check in Loop
        /// and the teardown in Run.
        /// </summary>
        private readonly object frameLock = new();
        /// <summary>
        /// Completes when the first frame settles, or faults if the thread fails first.
        /// Continuations run asynchronously, so code awaiting Connect does not run on the FreeRDP
        /// thread.
        /// </summary>
        private readonly TaskCompletionSource connected = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// The callback delegates are kept in fields so the function pointers written into FreeRDP
        /// structures stay valid while this object lives.
        /// </summary>
        private readonly InstanceCallback preConnect;
        private readonly InstanceCallback postConnect;
        private readonly InstanceCallback paint;
        private readonly InstanceCallback resize;
        private IntPtr instance;
        private IntPtr context;
        /// <summary>
        /// A manual-reset WinPR event that Send and Disconnect signal to end Loop's wait early. It
        /// is zero before connecting and after teardown.
        /// </summary>
        private IntPtr wake;
        private Thread? thread;
        /// <summary>
        /// Volatile because Disconnect writes it on the caller's thread while Loop reads it on
        /// every turn.
        /// </summary>
        private volatile bool stopping;
        /// <summary>
        /// The frame Capture copied most recently, returned again once the GDI is gone.
        /// </summary>
        private VncFramebuffer? last;
        /// <summary>
        /// The button mask of the previous pointer event, read and written only inside queued
        /// actions on the FreeRDP thread.
        /// </summary>
        private int lastButtons;
        /// <summary>
        /// The TickCount64 of the latest BeginPaint or EndPaint. A value of 0 means nothing has
        /// been painted since the full-screen refresh was requested.
        /// </summary>
        private long painted;

        /// <summary>
        /// Initializes a new instance of the <see cref="RdpVncConnection"/> class.
        /// </summary>
        /// <param name="options">The connection's settings.</param>
        /// <param name="logger">Receives the connection's and FreeRDP's log messages.</param>
        /// <param name="lifetime">Stopped when the remote session ends.</param>
        /// <param name="scale">The desktop scale factor in percent, or 0 for the server's default.</param>
        public RdpVncConnection(RdpOptions options, ILogger<RdpVncConnection> logger, IHostApplicationLifetime? lifetime = null, int scale = 0)
        {
            this.scale = scale;
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.lifetime = lifetime;
            this.preConnect = this.OnPreConnect;
            this.postConnect = this.OnPostConnect;
            this.resize = this.OnDesktopResize;
            // Both paint callbacks only record the time, and Loop uses that time to decide when
            // the screen has settled.
            this.paint = context =>
            {
                this.painted = Environment.TickCount64;
                return 1;
            };
        }

        /// <inheritdoc/>
        public override string Name => this.options.ConnectionDisplayName ?? this.options.ConnectionName ?? "rdp";

        /// <summary>
        /// Returns the RDP scancode (with 0x100 for extended keys) of an X11 keysym on a US keyboard, or 0 when it has none.
        /// </summary>
        public static uint ToScancode(uint keySym)
        {
            // ASCII keysyms are looked up in the rows of a US keyboard, where each row's scancodes
            // count up from its entry in firsts. For example, 'A' (0x41) lowers to 'a', which sits
            // at column 0 of row 2, giving 0x1E + 0 = 0x1E.
            if (keySym < 0x80)
            {
                var c = char.ToLowerInvariant((char)keySym);
                // Row 0 begins with a NUL character so that '1' sits at column 1 and maps to 0x01
                // + 1 = 0x02. The row test below keeps that column 0 from ever matching.
                string[] rows = ["\u00001234567890-=", "qwertyuiop[]", "asdfghjkl;'`", "\\zxcvbnm,./"];
                uint[] firsts = [0x01, 0x10, 0x1E, 0x2B];
                // A shifted symbol is replaced by the unshifted character at the same index, so
                // '!' becomes '1' and gets the same scancode.
                const string shifted = "!@#$%^&*()_+{}:\"~|<>?";
                const string plain = "1234567890-=[];'`\\,./";
                var index = shifted.IndexOf(c);
                c = index >= 0 ? plain[index] : c;
                for (var row = 0; row < rows.Length; row++)
                {
                    var column = rows[row].IndexOf(c);
                    if (column > 0 || (column == 0 && row > 0))
                    {
                        return firsts[row] + (uint)column;
                    }
                }

                // Space is not in any row and maps to 0x39; every other unmatched ASCII keysym
                // maps to 0.
                return c == ' ' ? 0x39u : 0;
            }

            // Other keysyms come from this fixed table, where adding 0x100 marks an extended key.
            // F1 to F10 count up from 0x3B, so F5 (0xffc2) gives 0x3B + 4 = 0x3F.
            return keySym switch
            {
                0xff08 => 0x0E, // BackSpace
                0xff09 => 0x0F, // Tab
                0xff0d => 0x1C, // Return
                0xff1b => 0x01, // Escape
                0xff8d => 0x11C, // KP_Enter
                0xffff => 0x153, // Delete
                0xff50 => 0x147, // Home
                0xff51 => 0x14B, // Left
                0xff52 => 0x148, // Up
                0xff53 => 0x14D, // Right
                0xff54 => 0x150, // Down
                0xff55 => 0x149, // Prior
                0xff56 => 0x151, // Next
                0xff57 => 0x14F, // End
                0xff63 => 0x152, // Insert
                0xff67 => 0x15D, // Menu
                >= 0xffbe and <= 0xffc7 => 0x3B + (keySym - 0xffbe), // F1..F10
                0xffc8 => 0x57, // F11
                0xffc9 => 0x58, // F12
                0xffe1 => 0x2A, // Shift_L
                0xffe2 => 0x36, // Shift_R
                0xffe3 => 0x1D, // Control_L
                0xffe4 => 0x11D, // Control_R
                0xffe5 => 0x3A, // Caps_Lock
                0xffe9 => 0x38, // Alt_L
                0xffea => 0x138, // Alt_R
                0xffeb => 0x15B, // Super_L
                0xffec => 0x15C, // Super_R
                _ => 0,
            };
        }

        /// <inheritdoc/>
        public override async Task Connect(CancellationToken cancellationToken)
        {
            // The resolution is parsed here so that a malformed value throws on the caller's
            // thread before any FreeRDP work starts.
            this.Size();
            if (this.options.SmartcardLogon && !string.IsNullOrEmpty(this.options.ReaderName))
            {
                // With a named reader, smartcard logon fails early when the name is not exactly
                // one of the readers PC/SC lists, and the message lists them.
                var readers = SmartcardReaders.List();
                if (Array.IndexOf(readers, this.options.ReaderName) < 0)
                {
                    throw new InvalidOperationException($"The smartcard reader '{this.options.ReaderName}' is not among the readers PC/SC lists: {string.Join(", ", readers.Select(r => $"'{r}'"))}.");
                }
            }

            // Points the shared log callback at this connection's logger. RouteLog, called on the
            // thread, installs the callback itself only once per process.
            logSink = this.logger;
            this.thread = new Thread(this.Run) { IsBackground = true, Name = "FreeRDP" };
            this.thread.Start();
            // On cancellation, WaitAsync only stops the wait; the thread keeps running until
            // Disconnect or the end of the session.
            await this.connected.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public override Task Disconnect(CancellationToken cancellationToken)
        {
            // Loop checks this flag on every turn. Signalling wake ends the current wait at once
            // instead of after up to 100 ms, and before the event exists the flag alone stops the
            // loop.
            this.stopping = true;
            if (this.wake != IntPtr.Zero)
            {
                SetEvent(this.wake);
            }

            // Join runs on a pool thread, so the caller can await the end of teardown without
            // blocking.
            return Task.Run(() => this.thread?.Join(), cancellationToken);
        }

        /// <inheritdoc/>
        public override VncFramebuffer Capture()
        {
            lock (this.frameLock)
            {
                // Reading under frameLock keeps Run's teardown and FreeRDP's event processing from
                // freeing or resizing the GDI during the copy.
                var gdi = this.context == IntPtr.Zero ? IntPtr.Zero : Slot(this.context, ContextGdi);
                if (gdi == IntPtr.Zero)
                {
                    // After teardown the last frame is returned again; before any frame has been
                    // copied there is none, and this throws.
                    return this.last ?? throw new InvalidOperationException("The RDP connection is not connected.");
                }

                int width = Marshal.ReadInt32(gdi, GdiWidth), height = Marshal.ReadInt32(gdi, GdiHeight), stride = Marshal.ReadInt32(gdi, GdiStride);
                var buffer = Marshal.ReadIntPtr(gdi, GdiPrimaryBuffer);
                var pixels = new byte[width * height * 4];
                // Rows are copied one at a time because the stride can be wider than width * 4.
                // With width 1024 and stride 4160, each row copies 4096 bytes starting at offset y
                // * 4160.
                for (var y = 0; y < height; y++)
                {
                    Marshal.Copy(buffer + (y * stride), pixels, y * width * 4, width * 4);
                }

                return this.last = new VncFramebuffer(width, height, pixels);
            }
        }

        /// <inheritdoc/>
        public override void HandlePointer(int x, int y, int buttonMask)
        {
            // Runs later on the FreeRDP thread. The pointer always moves first, then each changed
            // button is sent as its own press or release.
            this.Send(input =>
            {
                // Negative coordinates are clamped to 0.
                ushort px = (ushort)Math.Max(0, x), py = (ushort)Math.Max(0, y);
                // XOR keeps only the bits that differ from the previous event: 0b001 followed by
                // 0b101 gives 0b100.
                var changed = buttonMask ^ this.lastButtons;
                freerdp_input_send_mouse_event(input, PtrFlagsMove, px, py);
                // VNC mask bit 1 maps to Button1, bit 2 to Button3 and bit 4 to Button2. The Down
                // flag is added only when the bit is now set.
                foreach (var (bit, flag) in new[] { (1, PtrFlagsButton1), (2, PtrFlagsButton3), (4, PtrFlagsButton2) })
                {
                    if ((changed & bit) != 0)
                    {
                        freerdp_input_send_mouse_event(input, (ushort)(flag | ((buttonMask & bit) != 0 ? PtrFlagsDown : 0)), px, py);
                    }
                }

                // Bits 8 and 16 each send one wheel event, positive or negative, only on the turn
                // where the bit switches on; clearing them sends nothing.
                if ((changed & buttonMask & 8) != 0)
                {
                    freerdp_input_send_mouse_event(input, PtrFlagsWheel | 0x78, px, py);
                }

                if ((changed & buttonMask & 16) != 0)
                {
                    freerdp_input_send_mouse_event(input, PtrFlagsWheel | PtrFlagsWheelNegative | 0x88, px, py);
                }

                // Saved for the XOR of the next pointer event.
                this.lastButtons = buttonMask;
            });
        }

        /// <inheritdoc/>
        public override void HandleKey(bool down, uint keySym)
        {
            // A keysym without a scancode is dropped instead of being queued.
            var scancode = ToScancode(keySym);
            if (scancode != 0)
            {
                this.Send(input => freerdp_input_send_keyboard_event_ex(input, down ? 1 : 0, scancode));
            }
        }

        /// <summary>
        /// Reads the level at byte offset 4 and the text pointer at offset 24 of WLog's message.
        /// Levels 4 and above map to Error, 3 to Warning, 2 to Information and anything lower to
        /// Debug. It returns 1 to FreeRDP, and messages are dropped while logSink is null.
        /// </summary>
        private static int OnLogMessage(IntPtr message)
        {
            var level = Marshal.ReadInt32(message, 4);
            var text = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(message, 24));
            logSink?.Log(level >= 4 ? LogLevel.Error : level == 3 ? LogLevel.Warning : level == 2 ? LogLevel.Information : LogLevel.Debug, "FreeRDP: {Message}", text);
            return 1;
        }

        private static void RouteLog()
        {
            // Once per process: FreeRDP's root log goes to the ILogger of the latest connection.
            if (Interlocked.Exchange(ref logRouted, 1) != 0)
            {
                return;
            }

            // The root log is set to the info level and its appender switched to the callback type
            // before the table is configured.
            var root = WLog_GetRoot();
            WLog_SetLogLevel(root, WLogInfo);
            WLog_SetLogAppenderType(root, WLogAppenderCallback);
            // The four-pointer table is zeroed so the other entries hold null, and only entry 2
            // gets LogMessage's function pointer.
            var callbacks = Marshal.AllocHGlobal(4 * IntPtr.Size);
            Marshal.Copy(new IntPtr[4], 0, callbacks, 4);
            Marshal.WriteIntPtr(callbacks, 2 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(LogMessage));
            WLog_ConfigureAppender(WLog_GetLogAppender(root), "callbacks", callbacks);
        }

        private (uint Width, uint Height) Size()
        {
            // No resolution means 1024x768. Otherwise the text is lowered and split at 'x', so
            // '1920X1080' gives (1920, 1080), while '1920x', 'axb' and '0x768' throw.
            if (string.IsNullOrEmpty(this.options.Resolution))
            {
                return (1024, 768);
            }

            var parts = this.options.Resolution.ToLowerInvariant().Split('x');
            if (parts.Length != 2 || !uint.TryParse(parts[0], out var width) || !uint.TryParse(parts[1], out var height) || width == 0 || height == 0)
            {
                throw new ArgumentException($"The resolution '{this.options.Resolution}' is not of the form WIDTHxHEIGHT, for example 1024x768.");
            }

            return (width, height);
        }

        private void Send(Action<IntPtr> action)
        {
            // The action is queued first and the event signalled after, so the woken Loop finds
            // it. Actions sent before the event exists wait for the loop's first turn.
            this.input.Enqueue(action);
            if (this.wake != IntPtr.Zero)
            {
                SetEvent(this.wake);
            }
        }

        /// <summary>
        /// Writes every option into FreeRDP's settings. Run calls it on the FreeRDP thread before
        /// freerdp_connect.
        /// </summary>
        private void Configure(IntPtr settings)
        {
            var o = this.options;
            var (width, height) = this.Size();
            var monitors = Math.Max(1, o.RdpNumOfMonitors);
            void Bool(int id, bool value) => freerdp_settings_set_bool(settings, (nuint)id, value ? 1 : 0);
            // Skips null or empty values, leaving FreeRDP's own value for that setting in place.
            void Text(int id, string? value)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    freerdp_settings_set_string(settings, (nuint)id, value);
                }
            }

            Text(ServerHostname, o.ServerHostname);
            // A port of 0 means the default, 3389.
            freerdp_settings_set_uint32(settings, ServerPort, o.ServerPort == 0 ? 3389u : (uint)o.ServerPort);
            Text(Username, o.Username);
            Text(Domain, o.Domain);
            // With smartcard logon the PIN is sent in the password setting, and
            // PasswordIsSmartcardPin below marks it as a PIN.
            Text(Password, o.SmartcardLogon ? o.Pin : o.Password);
            // The desktop spans all monitors side by side, so 1024x768 with two monitors requests
            // 2048x768.
            freerdp_settings_set_uint32(settings, DesktopWidth, width * (uint)monitors);
            freerdp_settings_set_uint32(settings, DesktopHeight, height);
            freerdp_settings_set_uint32(settings, ColorDepth, 32);
            Bool(SoftwareGdi, true);
            Bool(RdpSecurity, o.RdpRdpSecurity);
            Bool(TlsSecurity, o.RdpTlsSecurity);
            Bool(NlaSecurity, o.RdpNlaSecurity);
            Bool(ExtSecurity, o.RdpNlaExtSecurity);
            Bool(Authentication, o.RdpAuthentication);
            Bool(NegotiateSecurityLayer, o.RdpNegotiateSecurity);
            Bool(IgnoreCertificate, o.RdpIgnoreCertificate);
            if (this.scale > 0)
            {
                freerdp_settings_set_uint32(settings, DesktopScaleFactor, (uint)this.scale);
                // The device factor is 180 for scales of 180 and above, 140 from 140, and 100
                // otherwise; a scale of 150 gives 140.
                freerdp_settings_set_uint32(settings, DeviceScaleFactor, this.scale >= 180 ? 180u : this.scale >= 140 ? 140u : 100u);
            }

            if (monitors > 1)
            {
                Bool(UseMultimon, true);
                Bool(ForceMultimon, true);
                freerdp_settings_set_uint32(settings, MonitorCount, (uint)monitors);
                // Definitions are written straight into FreeRDP's array at 44-byte steps. With
                // width 1024, monitor 1 starts at x = 1024, and only monitor 0 is primary.
                var array = freerdp_settings_get_pointer(settings, MonitorDefArray);
                for (var i = 0; i < monitors; i++)
                {
                    // struct rdp_monitor: x, y, width, height, is_primary, orig_screen, then five attributes (44 bytes).
                    int[] monitor = [i * (int)width, 0, (int)width, (int)height, i == 0 ? 1 : 0, i, 0, 0, 0, 0, 0];
                    Marshal.Copy(monitor, 0, array + (i * 44), monitor.Length);
                }
            }

            if (o.SmartcardLogon)
            {
                Bool(SmartcardLogon, true);
                Bool(PasswordIsSmartcardPin, true);
                Bool(DeviceRedirection, true);
                Bool(RedirectSmartCards, true);
                // The smartcard device channel receives the reader name as its second parameter
                // when one is set.
                string[] device = string.IsNullOrEmpty(o.ReaderName) ? ["smartcard"] : ["smartcard", o.ReaderName];
                freerdp_client_add_device_channel(settings, (nuint)device.Length, device);
                this.logger.LogInformation("Asking FreeRDP for smartcard logon with reader '{Reader}'.", o.ReaderName);
            }
        }

        private int OnPreConnect(IntPtr instance)
        {
            // Only a smartcard connection needs a channel (rdpdr, for the reader).
            if (!this.options.SmartcardLogon)
            {
                // A nonzero return lets the connection continue without loading any add-ins.
                return 1;
            }

            // Registers the client library's static add-in entry as a provider, then loads the
            // add-ins for the context's channels and settings. The result of that load is this
            // callback's result.
            var client = NativeLibrary.Load(Client);
            freerdp_register_addin_provider(NativeLibrary.GetExport(client, "freerdp_channels_load_static_addin_entry"), 0);
            var context = Slot(instance, InstanceContext);
            return freerdp_client_load_addins(Slot(context, ContextChannels), Slot(context, ContextSettings));
        }

        private int OnPostConnect(IntPtr instance)
        {
            // Holding frameLock keeps Capture from reading the GDI while gdi_init sets it up.
            lock (this.frameLock)
            {
                if (gdi_init(instance, PixelFormatBgra32) == 0)
                {
                    // A failed gdi_init fails the post-connect callback.
                    return 0;
                }

                // FreeRDP fails every update whose EndPaint callback is missing; DesktopResize follows the server's size.
                var update = Slot(Slot(instance, InstanceContext), ContextUpdate);
                foreach (var (offset, callback) in new[] { (UpdateBeginPaint, this.paint), (UpdateEndPaint, this.paint), (UpdateDesktopResize, this.resize) })
                {
                    // Only empty slots are filled, so any callback already in place is kept.
                    if (Marshal.ReadIntPtr(update, offset) == IntPtr.Zero)
                    {
                        Marshal.WriteIntPtr(update, offset, Marshal.GetFunctionPointerForDelegate(callback));
                    }
                }

                return 1;
            }
        }

        /// <summary>
        /// Resizes the GDI to the width and height now in the settings, and Capture picks up the
        /// new size on its next call.
        /// </summary>
        private int OnDesktopResize(IntPtr context)
        {
            var settings = Slot(context, ContextSettings);
            return gdi_resize(Slot(context, ContextGdi), freerdp_settings_get_uint32(settings, DesktopWidth), freerdp_settings_get_uint32(settings, DesktopHeight));
        }

        private string LastError()
        {
            // Reads the context's last error code and formats its text with the code as eight
            // hexadecimal digits.
            var code = freerdp_get_last_error(this.context);
            return $"{Marshal.PtrToStringUTF8(freerdp_get_last_error_string(code))} (0x{code:X8})";
        }

        private void Run()
        {
            try
            {
                // Runs on the dedicated thread. The FreeRDP calls of the session are made here, in
                // Loop, or in callbacks FreeRDP invokes from these calls.
                RouteLog();
                this.instance = freerdp_new();
                // The pre- and post-connect pointers are written into the instance before
                // freerdp_connect, which invokes them during the connection.
                Marshal.WriteIntPtr(this.instance, InstancePreConnect * 8, Marshal.GetFunctionPointerForDelegate(this.preConnect));
                Marshal.WriteIntPtr(this.instance, InstancePostConnect * 8, Marshal.GetFunctionPointerForDelegate(this.postConnect));
                if (freerdp_context_new(this.instance) == 0)
                {
                    throw new InvalidOperationException("FreeRDP could not create its context.");
                }

                // The context and its settings exist only after freerdp_context_new. A nonzero
                // context is what marks it for teardown in the finally block.
                this.context = Slot(this.instance, InstanceContext);
                this.Configure(Slot(this.context, ContextSettings));
                this.logger.LogInformation("Connecting to {Host}:{Port} with FreeRDP 2.", this.options.ServerHostname, this.options.ServerPort);
                if (freerdp_connect(this.instance) == 0)
                {
                    throw new InvalidOperationException($"FreeRDP could not connect to {this.options.ServerHostname}:{this.options.ServerPort}: {this.LastError()}");
                }

                // Created manual-reset and unsignalled; Loop resets it after each wait.
                this.wake = CreateEventA(IntPtr.Zero, 1, 0, IntPtr.Zero);
                // This first Capture reads the GDI size that the refresh rectangle below has to
                // cover.
                var frame = this.Capture();

                // Ask for the whole screen: a server sends only what changes after activation.
                var refresh = Marshal.GetDelegateForFunctionPointer<RefreshRect>(Marshal.ReadIntPtr(Slot(this.context, ContextUpdate), UpdateRefreshRect));
                // Cleared so that only paints after this request count toward readiness.
                this.painted = 0;
                // The single area lists left, top, right and bottom with inclusive edges, so
                // 1024x768 gives [0, 0, 1023, 767].
                refresh(this.context, 1, [0, 0, (ushort)(frame.Width - 1), (ushort)(frame.Height - 1)]);
                this.Loop();
                // The loop can end through shall-disconnect, a failed event check or stopping
                // before the first frame settled. This exception then reaches Connect.
                if (!this.connected.Task.IsCompleted)
                {
                    throw new InvalidOperationException($"The RDP session on {this.options.ServerHostname}:{this.options.ServerPort} ended before its first frame: {this.LastError()}");
                }
            }
            catch (Exception ex)
            {
                // TrySetException fails once Connect has completed, so a later error is logged
                // instead.
                if (!this.connected.TrySetException(ex))
                {
                    this.logger.LogError(ex, "The RDP connection failed.");
                }
            }
            finally
            {
                // Teardown holds frameLock, so a Capture in progress finishes first and later
                // calls return the last frame.
                lock (this.frameLock)
                {
                    if (this.context != IntPtr.Zero)
                    {
                        freerdp_disconnect(this.instance);
                        gdi_free(this.instance);
                        freerdp_context_free(this.instance);
                        this.context = IntPtr.Zero;
                    }

                    // freerdp_free runs whether or not a context was created.
                    freerdp_free(this.instance);
                    var wake = this.wake;
                    // wake is cleared before CloseHandle, so Send and Disconnect stop signalling
                    // it from then on.
                    this.wake = IntPtr.Zero;
                    if (wake != IntPtr.Zero)
                    {
                        CloseHandle(wake);
                    }
                }
            }

            // Only a session that ended on its own after a successful start stops the host.
            // Disconnect sets stopping first, which leaves the host running.
            if (!this.stopping && this.connected.Task.IsCompletedSuccessfully)
            {
                this.logger.LogWarning("The RDP session ended.");
                this.lifetime?.StopApplication();
            }
        }

        private void Loop()
        {
            // FreeRDP gets at most 63 handles, which leaves one slot for wake.
            var handles = new IntPtr[64];
            var firstFrame = DateTime.UtcNow.AddSeconds(5);
            while (!this.stopping && freerdp_shall_disconnect(this.instance) == 0)
            {
                var count = freerdp_get_event_handles(this.context, handles, 63);
                if (count == 0)
                {
                    // With no handles there is nothing to wait on. The exception ends the session
                    // through Run's catch.
                    throw new InvalidOperationException("FreeRDP returned no event handles.");
                }

                handles[count] = this.wake;
                // Waits for any one handle for at most 100 ms, so the stopping flag and readiness
                // are checked at least that often.
                WaitForMultipleObjects(count + 1, handles, 0, 100);
                // The event is manual-reset, so without this reset it would stay signalled and
                // every later wait would return at once.
                ResetEvent(this.wake);
                var inputPointer = Slot(this.context, ContextInput);
                // Queued pointer and key actions run here, on the thread that owns the instance.
                while (this.input.TryDequeue(out var action))
                {
                    action(inputPointer);
                }

                lock (this.frameLock)
                {
                    // A zero result ends the session. The check runs under frameLock because it
                    // can resize or repaint the GDI that Capture reads.
                    if (freerdp_check_event_handles(this.context) == 0)
                    {
                        this.logger.LogWarning("The RDP session ended: {Reason}", this.LastError());
                        break;
                    }
                }

                // The start completes once the screen has been drawn and no update came for half a second (or after five seconds).
                if ((this.painted != 0 && Environment.TickCount64 - this.painted > 500) || DateTime.UtcNow > firstFrame)
                {
                    // Repeat calls do nothing after the first success. For example, with paints at
                    // ticks 1000 and 1200, the start completes on the first turn after tick 1700.
                    this.connected.TrySetResult();
                }
            }
        }
    }
}
