using System;
using System.CommandLine;

namespace Keysight.Gateways
{
    /// <summary>
    /// Generic contract for displaying messages on the console.
    /// </summary>
    public abstract class ConsoleWriter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleWriter"/> class.
        /// </summary>
        /// <param name="console">
        /// An implementation of the <see cref="IConsole"/> interface used to interact
        /// with the console.
        /// </param>
        public ConsoleWriter(IConsole console)
        {
            // The console is fixed at construction; subclasses write through this property rather
            // than through System.Console, so output can be captured.
            this.Console = console ?? throw new ArgumentNullException(nameof(console));
        }

        /// <summary>
        /// Gets an implementation of the <see cref="IConsole"/> interface used to interact
        /// with the console.
        /// </summary>
        public IConsole Console { get; private set; }

        /// <summary>
        /// Writes a message to the console.
        /// </summary>
        /// <typeparam name="T">
        /// The type of message to write.
        /// </typeparam>
        /// <param name="message">
        /// The message to write.
        /// </param>
        public abstract void Write<T>(T message)
            where T : EpgwMessage;
    }
}
