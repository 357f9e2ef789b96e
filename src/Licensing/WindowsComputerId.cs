/*
 * Reads the MachineGuid string value under the local machine's Cryptography registry key.
 */
using System;
using Microsoft.Win32;

namespace Keysight.Gateways.Licensing
{
    /// <summary>
    /// Identifies a Windows machine by its machine GUID.
    /// </summary>
    public class WindowsComputerId : ComputerId
    {
        /// <inheritdoc/>
        protected override string GetMachineId()
        {
            // The guard marks the Registry calls below as Windows-only and throws on any other
            // system.
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException();
            }

            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key and a non-string value both end in InvalidOperationException.
            return key?.GetValue("MachineGuid") as string ?? throw new InvalidOperationException("The machine GUID could not be read.");
        }
    }
}
