/*
 * Reads a Mac's platform UUID from the ioreg listing of the platform expert device, and ComputerId
 * hashes the returned text into the machine identifier.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Keysight.Gateways.Licensing
{
    /// <summary>
    /// Identifies a macOS machine by its platform UUID.
    /// </summary>
    public class OsxComputerId : ComputerId
    {
        /// <inheritdoc/>
        protected override string GetMachineId()
        {
            var startInfo = new ProcessStartInfo("ioreg", "-rd1 -c IOPlatformExpertDevice") { RedirectStandardOutput = true, UseShellExecute = false };
            // All of standard output is read before WaitForExit, so a full pipe cannot stall the
            // child while this waits.
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("ioreg could not be started.");
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            // Only the quoted value after the IOPlatformUUID key is taken. If there is no match,
            // this throws instead of returning an empty id.
            var match = Regex.Match(output, "\"IOPlatformUUID\" = \"([^\"]+)\"");
            return match.Success ? match.Groups[1].Value : throw new InvalidOperationException("The platform UUID could not be read.");
        }
    }
}
