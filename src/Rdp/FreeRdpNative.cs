/*
 * Declares P/Invoke bindings into the FreeRDP 2 core, client and WinPR libraries, plus the
 * constants RdpVncConnection uses to read and write FreeRDP structures directly. Instance and
 * context constants are pointer indices that Slot multiplies by 8. Update and GDI constants are
 * byte offsets used as they stand. Settings ids go only through the typed freerdp_settings
 * functions.
 */
using System;
using System.Runtime.InteropServices;

namespace Keysight.Gateways.Rdp
{
    /// <summary>
    /// The exported functions, settings ids and structure slots of FreeRDP 2 (libfreerdp2, libfreerdp-client2, libwinpr2)
    /// that the RDP connection uses. Slots are the ALIGN64 indices of the freerdp2-dev headers.
    /// </summary>
    internal static class FreeRdpNative
    {
        /// <summary>
        /// DllImport resolves every binding below by these exact file names, so the libraries must
        /// be installed under them.
        /// </summary>
        public const string Core = "libfreerdp2.so.2";
        public const string Client = "libfreerdp-client2.so.2";
        public const string WinPr = "libwinpr2.so.2";

        // struct rdp_freerdp
        public const int InstanceContext = 0;
        /// <summary>
        /// Run writes these with InstancePreConnect * 8 and InstancePostConnect * 8, the same
        /// scaling Slot applies when reading.
        /// </summary>
        public const int InstancePreConnect = 48;
        public const int InstancePostConnect = 49;

        // struct rdp_context
        public const int ContextGdi = 33;
        /// <summary>
        /// These are read only through Slot, so each value is an index of 8-byte pointers from the
        /// start of the context.
        /// </summary>
        public const int ContextChannels = 36;
        public const int ContextInput = 38;
        public const int ContextSettings = 40;
        public const int ContextUpdate = 39;

        // struct rdp_update (byte offsets: its padding is UINT32, not ALIGN64)
        public const int UpdateBeginPaint = 72;
        /// <summary>
        /// These are byte offsets passed straight to Marshal.ReadIntPtr and WriteIntPtr, not
        /// through Slot.
        /// </summary>
        public const int UpdateEndPaint = 80;
        public const int UpdateDesktopResize = 104;
        public const int UpdateRefreshRect = 264;

        // struct rdp_gdi (byte offsets on 64-bit systems)
        public const int GdiWidth = 8;
        /// <summary>
        /// Capture reads width, height and stride as 32-bit integers and the primary buffer at
        /// offset 64 as a pointer.
        /// </summary>
        public const int GdiHeight = 12;
        public const int GdiStride = 16;
        public const int GdiPrimaryBuffer = 64;

        // settings.h
        public const int ServerPort = 19;
        public const int ServerHostname = 20;
        public const int Username = 21;
        public const int Password = 22;
        public const int Domain = 23;
        public const int DesktopWidth = 129;
        public const int DesktopHeight = 130;
        public const int ColorDepth = 131;
        public const int DesktopScaleFactor = 148;
        public const int DeviceScaleFactor = 149;
        public const int MonitorCount = 384;
        public const int MonitorDefArray = 386;
        public const int UseMultimon = 388;
        public const int ForceMultimon = 389;
        public const int PasswordIsSmartcardPin = 717;
        public const int TlsSecurity = 1088;
        public const int NlaSecurity = 1089;
        public const int RdpSecurity = 1090;
        public const int ExtSecurity = 1091;
        public const int Authentication = 1092;
        public const int NegotiateSecurityLayer = 1096;
        public const int SmartcardLogon = 1282;
        public const int IgnoreCertificate = 1408;
        public const int SoftwareGdi = 1601;
        public const int DeviceRedirection = 4160;
        public const int RedirectSmartCards = 4416;

        // codec/color.h: FREERDP_PIXEL_FORMAT(32, BGRA, 8, 8, 8, 8)
        public const uint PixelFormatBgra32 = (32u << 24) | (4u << 16) | (8u << 12) | (8u << 8) | (8u << 4) | 8u;

        // input.h
        public const ushort PtrFlagsWheel = 0x0200;
        /// <summary>
        /// These flags are ORed into one ushort. HandlePointer adds a wheel amount in the low bits
        /// next to PtrFlagsWheel.
        /// </summary>
        public const ushort PtrFlagsWheelNegative = 0x0100;
        public const ushort PtrFlagsMove = 0x0800;
        public const ushort PtrFlagsDown = 0x8000;
        public const ushort PtrFlagsButton1 = 0x1000;
        public const ushort PtrFlagsButton2 = 0x2000;
        public const ushort PtrFlagsButton3 = 0x4000;

        // winpr/wlog.h
        public const int WLogAppenderCallback = 3;
        /// <summary>
        /// RouteLog sets the root log to the WLogInfo level and switches its appender to the
        /// WLogAppenderCallback type.
        /// </summary>
        public const uint WLogInfo = 2;

        /// <summary>
        /// These delegates are marshalled to function pointers, so the caller must keep each one
        /// referenced for as long as FreeRDP may call it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int InstanceCallback(IntPtr instance);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int LogCallback(IntPtr message);

        /// <summary>
        /// areas is marshalled as a pointer to ushorts, four per rectangle in the order left, top,
        /// right, bottom.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int RefreshRect(IntPtr context, byte count, ushort[] areas);

        [DllImport(Core)]
        public static extern IntPtr freerdp_new();

        [DllImport(Core)]
        public static extern void freerdp_free(IntPtr instance);

        [DllImport(Core)]
        public static extern int freerdp_context_new(IntPtr instance);

        [DllImport(Core)]
        public static extern void freerdp_context_free(IntPtr instance);

        [DllImport(Core)]
        public static extern int freerdp_connect(IntPtr instance);

        [DllImport(Core)]
        public static extern int freerdp_disconnect(IntPtr instance);

        [DllImport(Core)]
        public static extern int freerdp_shall_disconnect(IntPtr instance);

        /// <summary>
        /// Fills events with up to count handles and returns how many it wrote; Loop treats 0 as a
        /// failure.
        /// </summary>
        [DllImport(Core)]
        public static extern uint freerdp_get_event_handles(IntPtr context, IntPtr[] events, uint count);

        [DllImport(Core)]
        public static extern int freerdp_check_event_handles(IntPtr context);

        [DllImport(Core)]
        public static extern uint freerdp_get_last_error(IntPtr context);

        [DllImport(Core)]
        public static extern IntPtr freerdp_get_last_error_string(uint error);

        /// <summary>
        /// Boolean settings are passed as the int 0 or 1.
        /// </summary>
        [DllImport(Core)]
        public static extern int freerdp_settings_set_bool(IntPtr settings, nuint id, int value);

        [DllImport(Core)]
        public static extern int freerdp_settings_set_uint32(IntPtr settings, nuint id, uint value);

        [DllImport(Core)]
        public static extern int freerdp_settings_set_string(IntPtr settings, nuint id, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

        [DllImport(Core)]
        public static extern uint freerdp_settings_get_uint32(IntPtr settings, nuint id);

        [DllImport(Core)]
        public static extern int gdi_resize(IntPtr gdi, uint width, uint height);

        [DllImport(Core)]
        public static extern IntPtr freerdp_settings_get_pointer(IntPtr settings, nuint id);

        [DllImport(Core)]
        public static extern int gdi_init(IntPtr instance, uint format);

        [DllImport(Core)]
        public static extern void gdi_free(IntPtr instance);

        [DllImport(Core)]
        public static extern int freerdp_input_send_mouse_event(IntPtr input, ushort flags, ushort x, ushort y);

        [DllImport(Core)]
        public static extern int freerdp_input_send_keyboard_event_ex(IntPtr input, int down, uint scancode);

        [DllImport(Core)]
        public static extern int freerdp_register_addin_provider(IntPtr provider, uint flags);

        [DllImport(Client)]
        public static extern int freerdp_client_load_addins(IntPtr channels, IntPtr settings);

        /// <summary>
        /// parameters are marshalled as an array of ANSI strings, unlike
        /// freerdp_settings_set_string, which takes UTF-8.
        /// </summary>
        [DllImport(Client)]
        public static extern int freerdp_client_add_device_channel(IntPtr settings, nuint count, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] parameters);

        /// <summary>
        /// WinPR's Windows-style wait API. Loop waits here on FreeRDP's event handles together with
        /// the event made by CreateEventA.
        /// </summary>
        [DllImport(WinPr)]
        public static extern uint WaitForMultipleObjects(uint count, IntPtr[] handles, int waitAll, uint milliseconds);

        [DllImport(WinPr)]
        public static extern IntPtr CreateEventA(IntPtr attributes, int manualReset, int initialState, IntPtr name);

        [DllImport(WinPr)]
        public static extern int SetEvent(IntPtr handle);

        [DllImport(WinPr)]
        public static extern int ResetEvent(IntPtr handle);

        [DllImport(WinPr)]
        public static extern int CloseHandle(IntPtr handle);

        [DllImport(WinPr)]
        public static extern IntPtr WLog_GetRoot();

        [DllImport(WinPr)]
        public static extern int WLog_SetLogLevel(IntPtr log, uint level);

        [DllImport(WinPr)]
        public static extern int WLog_SetLogAppenderType(IntPtr log, uint type);

        [DllImport(WinPr)]
        public static extern IntPtr WLog_GetLogAppender(IntPtr log);

        /// <summary>
        /// value is the pointer table of callbacks that RouteLog builds.
        /// </summary>
        [DllImport(WinPr)]
        public static extern int WLog_ConfigureAppender(IntPtr appender, [MarshalAs(UnmanagedType.LPUTF8Str)] string setting, IntPtr value);

        /// <summary>
        /// Reads the pointer at an ALIGN64 slot of a FreeRDP structure.
        /// </summary>
        public static IntPtr Slot(IntPtr structure, int slot) => Marshal.ReadIntPtr(structure, slot * 8);
    }
}
