using System;
using System.Diagnostics;
using System.IO.Abstractions;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Keysight.Gateways
{
    /// <summary>
    /// Describes the machine and the Eggplant Functional installation the gateway runs beside.
    /// </summary>
    public class EggplantEnvironment
    {
        private readonly IFileSystem fileSystem;
        private readonly ILogger logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="EggplantEnvironment"/> class.
        /// </summary>
        public EggplantEnvironment(IFileSystem fileSystem, ILogger<EggplantEnvironment> logger)
        {
            this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Gets the operating system: "Windows", "macOS" or "Linux".
        /// </summary>
        public virtual string OSDescription =>
            OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";

        /// <summary>
        /// Gets the operating system family.
        /// </summary>
        public virtual string OSFamily => RuntimeInformation.OSDescription;

        /// <summary>
        /// Gets the version of the gateway.
        /// </summary>
        public virtual string GatewayVersion => ThisAssembly.AssemblyInformationalVersion;

        /// <summary>
        /// Gets a value indicating whether this is a 64-bit process.
        /// </summary>
        public virtual bool Is64BitProcess => Environment.Is64BitProcess;

        /// <summary>
        /// Gets a value indicating whether credentials are encrypted rather than obfuscated (EPGW_ENCRYPTION).
        /// </summary>
        public virtual bool IsEncryptionEnabled => new GatewayEnvironmentVariables().GetBoolValue("EPGW_ENCRYPTION") ?? false;

        /// <summary>
        /// Gets the path of the runscript program, or null when Eggplant Functional is not installed.
        /// </summary>
        public virtual string? RunscriptPath
        {
            get
            {
                if (OperatingSystem.IsWindows())
                {
                    var path = this.fileSystem.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Eggplant", "runscript.bat");
                    return this.fileSystem.File.Exists(path) ? path : null;
                }

                if (OperatingSystem.IsMacOS())
                {
                    var path = "/Applications/Eggplant.app/Contents/MacOS/runscript";
                    return this.fileSystem.File.Exists(path) ? path : null;
                }

                // On Linux the installation puts runscript on the PATH.
                return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                    .Split(this.fileSystem.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                    .Select(d => this.fileSystem.Path.Combine(d, "runscript"))
                    .FirstOrDefault(this.fileSystem.File.Exists);
            }
        }

        /// <summary>
        /// Gets a value indicating whether Eggplant Functional is installed.
        /// </summary>
        public virtual bool EggplantInstalled => this.RunscriptPath is not null;

        /// <summary>
        /// Gets the folder of the Eggplant Functional installation.
        /// </summary>
        public virtual string? EggplantAppFolder
        {
            get
            {
                var runscript = this.RunscriptPath;
                return runscript is null ? null : this.fileSystem.Path.GetDirectoryName(runscript);
            }
        }

        /// <summary>
        /// Gets the folder the gateway works in: the installation folder, else the current directory.
        /// </summary>
        public virtual string EggplantAssetsFolder => this.EggplantAppFolder ?? Environment.CurrentDirectory;

        /// <summary>
        /// Gets the version of Eggplant Functional, the first line of version.txt in its folder.
        /// </summary>
        public virtual string EggplantVersion => this.ReadVersionFile(0);

        /// <summary>
        /// Gets the build of Eggplant Functional, the second line of version.txt in its folder.
        /// </summary>
        public virtual string EggplantBuild => this.ReadVersionFile(1);

        /// <summary>
        /// Returns the path of the Eggplant defaults file.
        /// </summary>
        public virtual string EggplantDefaultsFilePath()
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            return this.OSDescription switch
            {
                "Windows" => this.fileSystem.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Eggplant", "Eggplant.plist"),
                "macOS" => this.fileSystem.Path.Combine(home, "Library", "Preferences", "com.testplant.Eggplant.plist"),
                _ => this.fileSystem.Path.Combine(home, "GNUstep", "Defaults", "Eggplant.plist"),
            };
        }

        /// <summary>
        /// Returns how to start runscript.
        /// </summary>
        public virtual ProcessStartInfo GetRunscript()
        {
            var runscript = this.RunscriptPath ?? throw new InvalidOperationException("Eggplant Functional is not installed: runscript could not be found.");
            this.logger.LogInformation("Using runscript at {path}", runscript);

            return new ProcessStartInfo(runscript)
            {
                UseShellExecute = false,
                WorkingDirectory = this.EggplantAssetsFolder,
            };
        }

        private string ReadVersionFile(int line)
        {
            var folder = this.EggplantAppFolder;
            var path = folder is null ? null : this.fileSystem.Path.Combine(folder, "version.txt");

            if (path is null || !this.fileSystem.File.Exists(path))
            {
                return string.Empty;
            }

            return this.fileSystem.File.ReadAllLines(path).ElementAtOrDefault(line)?.Trim() ?? string.Empty;
        }
    }
}
