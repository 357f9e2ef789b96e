using System;
using System.CommandLine.Binding;
using System.IO.Abstractions;
using System.Runtime.InteropServices;
using Keysight.Gateways.Licensing;

namespace Keysight.Gateways
{
    /// <summary>
    /// Binds options to an instance of <see cref="Keysight.Gateways.Licensing.ComputerId"/>.
    /// </summary>
    public class ComputerIdBinder : BinderBase<ComputerId>
    {
        private readonly IFileSystem fileSystem;

        /// <summary>
        /// Initializes a new instance of the <see cref="ComputerIdBinder"/> class.
        /// </summary>
        /// <param name="fileSystem">
        /// An implementation of the <see cref="IFileSystem"/> which provides access to the
        /// file system.
        /// </param>
        public ComputerIdBinder(IFileSystem fileSystem)
        {
            this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        }

        /// <summary>
        /// Binds all command line arguments to an instance of <see cref="Keysight.Gateways.Licensing.ComputerId"/>.
        /// </summary>
        /// <param name="bindingContext">
        /// The binding context.
        /// </param>
        /// <returns>
        /// An instance of <see cref="Keysight.Gateways.Licensing.ComputerId"/>.
        /// </returns>
        protected override ComputerId GetBoundValue(BindingContext bindingContext)
        {
            // The OS checks run in order and each platform gets its own identifier implementation;
            // only the Linux variant reads from the injected file system.
            ComputerId computerId = null;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                computerId = new WindowsComputerId();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                computerId = new OsxComputerId();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                computerId = new LinuxComputerId(this.fileSystem);
            }
            else
            {
                // Any platform other than Windows, macOS or Linux fails at binding time, before
                // the command handler runs.
                throw new InvalidOperationException("Unsupported operating system.");
            }

            return computerId;
        }
    }
}
