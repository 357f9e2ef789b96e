using System;
using System.IO.Abstractions;
using System.Linq;

namespace Keysight.Gateways.Licensing
{
    /// <summary>
    /// Identifies a Linux machine by its machine id file.
    /// </summary>
    public class LinuxComputerId : ComputerId
    {
        private static readonly string[] Paths = ["/etc/machine-id", "/var/lib/dbus/machine-id"];
        private readonly IFileSystem fileSystem;

        /// <summary>
        /// Initializes a new instance of the <see cref="LinuxComputerId"/> class.
        /// </summary>
        public LinuxComputerId(IFileSystem fileSystem)
        {
            this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        }

        /// <inheritdoc/>
        protected override string GetMachineId()
        {
            var path = Paths.FirstOrDefault(this.fileSystem.File.Exists)
                ?? throw new InvalidOperationException("The machine id file could not be found.");
            return this.fileSystem.File.ReadAllText(path);
        }
    }
}
