/*
 * Stores and reads connection passwords through the Win32 credential API. SavePassword writes the
 * password as a UTF-16 generic credential keyed by TargetPrefix plus the connection id, then
 * returns Marker for the caller to keep in place of the password. GetPassword reads that same
 * target back. Both methods check the platform first, marshal the Credential struct by hand and
 * free their native buffers in finally blocks. A missing credential reads as null, while a stored
 * empty password reads as an empty string.
 */
namespace Keysight.Gateways.Service;

using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Keeps passwords in the Windows Credential Manager, as generic credentials named
/// <c>Eggplant Gateway/&lt;connection id&gt;</c>; the connection entry only holds a marker.
/// </summary>
public class WindowsCredentialStore : ICredentialStore
{
    /// <summary>
    /// The value written into the connection entry in place of the password.
    /// </summary>
    public const string Marker = "WindowsCredentialManager";

    /// <summary>
    /// Both methods build the target name from this prefix, so a change here leaves earlier saved
    /// credentials unreachable.
    /// </summary>
    private const string TargetPrefix = "Eggplant Gateway/";
    private const uint CredTypeGeneric = 1;
    private const uint CredPersistLocalMachine = 2;
    /// <summary>
    /// CredRead failing with this code is treated as "no password saved" rather than as an error.
    /// </summary>
    private const int ErrorNotFound = 1168;

    /// <inheritdoc/>
    public string SavePassword(string connectionId, string password)
    {
        ArgumentNullException.ThrowIfNull(connectionId);
        ArgumentNullException.ThrowIfNull(password);
        EnsureWindows();

        // UTF-16 gives two bytes per character, so "abc" becomes 6 bytes; GetPassword halves the
        // blob size to get back to 3 characters.
        var blob = Encoding.Unicode.GetBytes(password);
        // At least one byte is allocated, so an empty password still gets a non-empty buffer while
        // CredentialBlobSize stays 0.
        var credential = new Credential
        {
            Type = CredTypeGeneric,
            TargetName = Marshal.StringToCoTaskMemUni(TargetPrefix + connectionId),
            UserName = Marshal.StringToCoTaskMemUni(connectionId),
            CredentialBlobSize = (uint)blob.Length,
            CredentialBlob = Marshal.AllocCoTaskMem(Math.Max(blob.Length, 1)),
            Persist = CredPersistLocalMachine,
        };

        try
        {
            Marshal.Copy(blob, 0, credential.CredentialBlob, blob.Length);
            if (!CredWrite(ref credential, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not store the password of '{connectionId}' in the Windows Credential Manager.");
            }
        }
        finally
        {
            // Overwrites the native copy of the password with zeros before the buffer is freed,
            // whether or not CredWrite succeeded.
            Marshal.Copy(new byte[blob.Length], 0, credential.CredentialBlob, blob.Length);
            Marshal.FreeCoTaskMem(credential.CredentialBlob);
            Marshal.FreeCoTaskMem(credential.TargetName);
            Marshal.FreeCoTaskMem(credential.UserName);
        }

        return Marker;
    }

    /// <inheritdoc/>
    public string? GetPassword(string connectionId, string storedValue)
    {
        ArgumentNullException.ThrowIfNull(connectionId);
        EnsureWindows();

        if (!CredRead(TargetPrefix + connectionId, CredTypeGeneric, 0, out var pointer))
        {
            var error = Marshal.GetLastWin32Error();
            // Only the not-found code maps to null; any other failure throws with the Win32 error
            // code.
            return error == ErrorNotFound ? null : throw new Win32Exception(error, $"Could not read the password of '{connectionId}' from the Windows Credential Manager.");
        }

        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            // A zero-size blob is returned as an empty string rather than null, so callers can
            // tell a saved empty password from a missing one.
            return credential.CredentialBlobSize == 0 ? string.Empty : Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
        }
        finally
        {
            // The buffer comes from CredRead and is released here even if reading the struct
            // throws.
            CredFree(pointer);
        }
    }

    /// <summary>
    /// Both public methods call this before any P/Invoke, so other platforms get
    /// PlatformNotSupportedException instead of a DLL load failure.
    /// </summary>
    private static void EnsureWindows()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("The Windows Credential Manager is only available on Windows.");
        }
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string targetName, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr buffer);

    /// <summary>
    /// The native CREDENTIALW structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Credential
    {
        /// <summary>
        /// The layout is sequential, so these fields must keep the native CREDENTIALW order;
        /// reordering them would misread the structure that CredRead returns.
        /// </summary>
        public uint Flags;
        public uint Type;
        public IntPtr TargetName;
        public IntPtr Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public IntPtr TargetAlias;
        public IntPtr UserName;
    }
}
