using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace Keysight.Gateways
{
    /// <summary>
    /// Where and how much the program logs.
    /// </summary>
    public class LogOptions
    {
        /// <summary>
        /// Gets or sets the directory of the log files.
        /// </summary>
        public string LogDirectory { get; set; }

        /// <summary>
        /// Gets or sets the minimum level to log.
        /// </summary>
        public LogLevel LogLevel { get; set; } = LogLevel.Information;

        /// <summary>
        /// Returns a configuration that writes the log to a file in <see cref="LogDirectory"/>.
        /// </summary>
        public Action<ILoggingBuilder> GetLoggingBuilder(bool enableEventLogger = false)
        {
            return builder =>
            {
                builder.ClearProviders();
                builder.SetMinimumLevel(this.LogLevel);

                if (!string.IsNullOrEmpty(this.LogDirectory))
                {
                    var fileName = $"epgw-{DateTime.Now:yyyyMMdd}-{Environment.ProcessId}.log";
                    builder.AddProvider(new FileLoggerProvider(Path.Combine(this.LogDirectory, fileName)));
                }

                if (enableEventLogger && OperatingSystem.IsWindows())
                {
                    builder.AddEventLog();
                }
            };
        }
    }
}
