using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Keysight.Gateways
{
    /// <summary>
    /// A child process started by the program.
    /// </summary>
    public class EpgwProcess
    {
        private readonly Process process;

        /// <summary>
        /// Initializes a new instance of the <see cref="EpgwProcess"/> class.
        /// </summary>
        public EpgwProcess(Process process)
        {
            this.process = process ?? throw new ArgumentNullException(nameof(process));
        }

        /// <summary>
        /// Gets the standard output of the process.
        /// </summary>
        public virtual StreamReader StandardOutput => this.process.StandardOutput;

        /// <summary>
        /// Gets the standard error of the process.
        /// </summary>
        public virtual StreamReader StandardError => this.process.StandardError;

        /// <summary>
        /// Gets the exit code of the process.
        /// </summary>
        public virtual int ExitCode => this.process.ExitCode;

        /// <summary>
        /// Gets a value indicating whether the process has exited.
        /// </summary>
        public virtual bool HasExited => this.process.HasExited;

        /// <summary>
        /// Starts a process, or returns null when none was started.
        /// </summary>
        public static EpgwProcess? Start(ProcessStartInfo startInfo)
        {
            ArgumentNullException.ThrowIfNull(startInfo);
            var process = Process.Start(startInfo);
            return process is null ? null : new EpgwProcess(process);
        }

        /// <summary>
        /// Waits for the process to exit.
        /// </summary>
        public virtual Task WaitForExitAsync(CancellationToken cancellationToken = default) => this.process.WaitForExitAsync(cancellationToken);

        /// <summary>
        /// Asks the process to end by closing its standard input.
        /// </summary>
        public virtual void Close()
        {
            if (this.process.StartInfo.RedirectStandardInput)
            {
                this.process.StandardInput.Close();
            }
        }

        /// <summary>
        /// Kills the process.
        /// </summary>
        public virtual void Kill(bool entireProcessTree) => this.process.Kill(entireProcessTree);
    }

    /// <summary>
    /// Starts child processes.
    /// </summary>
    public class EpgwProcessFactory
    {
        /// <summary>
        /// Starts a process.
        /// </summary>
        public virtual EpgwProcess StartProcess(ProcessStartInfo startInfo)
        {
            return EpgwProcess.Start(startInfo) ?? throw new InvalidOperationException($"Could not start {startInfo.FileName}.");
        }
    }
}
