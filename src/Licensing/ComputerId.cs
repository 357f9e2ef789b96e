using System;
using System.IO.Abstractions;
using System.Security.Cryptography;
using System.Text;

namespace Keysight.Gateways.Licensing
{
    /// <summary>
    /// Identifies the machine the program runs on.
    /// </summary>
    public abstract class ComputerId
    {
        /// <summary>
        /// Returns the <see cref="ComputerId"/> of the platform the program runs on.
        /// </summary>
        public static ComputerId ForThisPlatform(IFileSystem fileSystem) =>
            OperatingSystem.IsWindows() ? new WindowsComputerId()
            : OperatingSystem.IsMacOS() ? new OsxComputerId()
            : new LinuxComputerId(fileSystem);

        /// <summary>
        /// Returns the identifier of this machine.
        /// </summary>
        public string CalculateComputerId()
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(this.GetMachineId().Trim()));
            return Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
        }

        /// <summary>
        /// Returns the identifier the operating system gives this machine.
        /// </summary>
        protected abstract string GetMachineId();
    }
}
