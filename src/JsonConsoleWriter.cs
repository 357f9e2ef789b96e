using System.CommandLine;
using System.Text.Json;

namespace Keysight.Gateways
{
    /// <summary>
    /// Writes messages to the console as JSON, one per line.
    /// </summary>
    public class JsonConsoleWriter : ConsoleWriter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="JsonConsoleWriter"/> class.
        /// </summary>
        public JsonConsoleWriter(IConsole console)
            : base(console)
        {
        }

        /// <inheritdoc/>
        public override void Write<T>(T message)
        {
            this.Console.WriteLine(JsonSerializer.Serialize(message));
        }
    }
}
