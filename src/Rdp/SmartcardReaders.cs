using System;
using System.Runtime.InteropServices;

namespace Keysight.Gateways.Rdp
{
    /// <summary>
    /// Lists the smartcard readers through PC/SC (pcsc-lite's libpcsclite). A failure carries PC/SC's reason.
    /// </summary>
    public static class SmartcardReaders
    {
        private const string Library = "libpcsclite.so.1";
        private const uint ScopeSystem = 2;

        /// <summary>
        /// Returns the names of the readers PC/SC lists.
        /// </summary>
        /// <exception cref="InvalidOperationException">PC/SC failed, for example without a PC/SC service or without readers.</exception>
        public static string[] List()
        {
            Check(SCardEstablishContext(ScopeSystem, IntPtr.Zero, IntPtr.Zero, out var context), "connect to the PC/SC service");
            try
            {
                nuint length = 0;
                Check(SCardListReaders(context, null, null, ref length), "list the smartcard readers");
                var buffer = new byte[(int)length];
                Check(SCardListReaders(context, null, buffer, ref length), "list the smartcard readers");
                return System.Text.Encoding.UTF8.GetString(buffer, 0, (int)length).Split('\0', StringSplitOptions.RemoveEmptyEntries);
            }
            finally
            {
                SCardReleaseContext(context);
            }
        }

        private static void Check(nint result, string what)
        {
            if (result != 0)
            {
                throw new InvalidOperationException($"PC/SC could not {what}: {Marshal.PtrToStringUTF8(pcsc_stringify_error(result))} (0x{result:X8})");
            }
        }

        // pcsc-lite on Linux: LONG, DWORD and SCARDCONTEXT are C longs.
        [DllImport(Library)]
        private static extern nint SCardEstablishContext(nuint scope, IntPtr reserved1, IntPtr reserved2, out nint context);

        [DllImport(Library)]
        private static extern nint SCardListReaders(nint context, string? groups, byte[]? readers, ref nuint length);

        [DllImport(Library)]
        private static extern nint SCardReleaseContext(nint context);

        [DllImport(Library)]
        private static extern IntPtr pcsc_stringify_error(nint error);
    }
}
