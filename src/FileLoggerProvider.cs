/*
 * Writes the messages of every logger category to one file through a shared writer, opened at the
 * first message and appending to any existing content. A lock orders writes from all loggers
 * against disposal, and a message after Dispose reopens the file. Each entry holds the local time
 * in round-trip format, the level, the category and the message, followed by the exception text
 * when there is one.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace Keysight.Gateways
{
    /// <summary>
    /// Writes log messages to one file, which is created when the first message is written.
    /// </summary>
    public sealed class FileLoggerProvider : ILoggerProvider
    {
        private readonly string path;
        private readonly object syncRoot = new object();
        private StreamWriter? writer;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileLoggerProvider"/> class.
        /// </summary>
        public FileLoggerProvider(string path)
        {
            this.path = path ?? throw new ArgumentNullException(nameof(path));
        }

        /// <inheritdoc/>
        public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

        /// <inheritdoc/>
        public void Dispose()
        {
            lock (this.syncRoot)
            {
                this.writer?.Dispose();
                this.writer = null;
            }
        }

        private void Write(string line)
        {
            lock (this.syncRoot)
            {
                if (this.writer is null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(this.path)!);
                    // FileShare.ReadWrite lets other handles read and write the file while it is
                    // open, and AutoFlush pushes each line out as soon as it is written.
                    this.writer = new StreamWriter(new FileStream(this.path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                }

                this.writer.WriteLine(line);
            }
        }

        private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
        {
            /// <summary>
            /// Scopes are not supported; returning null means scope state never appears in the
            /// file.
            /// </summary>
            public IDisposable? BeginScope<TState>(TState state)
                where TState : notnull => null;

            /// <summary>
            /// Every level except None is written, so filtering is left to the logging
            /// configuration.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                var line = $"{DateTimeOffset.Now:o} [{logLevel}] {category}: {formatter(state, exception)}";
                provider.Write(exception is null ? line : line + Environment.NewLine + exception);
            }
        }
    }
}
