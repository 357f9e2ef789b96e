using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Kaponata.Multimedia.FFmpeg;
using Keysight.Vnc.RemoteViewing;

namespace Keysight.Gateways.Demo
{
    /// <summary>
    /// Plays an H.264 trace file (as --videoTraceFile writes it) as the screen of a simulated device, from the start again at its end.
    /// </summary>
    public class DemoVncConnection : VncConnection
    {
        private readonly DemoOptions options;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private H264Decoder? decoder;
        private Task? feed;

        /// <summary>
        /// Initializes a new instance of the <see cref="DemoVncConnection"/> class.
        /// </summary>
        public DemoVncConnection(DemoOptions options)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
        }

        /// <inheritdoc/>
        public override string Name => this.options.ConnectionDisplayName ?? this.options.ConnectionName ?? "demo";

        /// <summary>
        /// Returns the path of a trace file: as given when it exists (a relative name in the current directory), else beside the program.
        /// </summary>
        public static string FindTraceFile(string? name)
        {
            var file = string.IsNullOrEmpty(name) ? "test.trace" : name;
            var besideProgram = Path.Combine(AppContext.BaseDirectory, file);
            return File.Exists(file) ? Path.GetFullPath(file)
                : File.Exists(besideProgram) ? besideProgram
                : throw new FileNotFoundException($"The trace file '{file}' was found neither in the current directory nor beside the program.", file);
        }

        /// <inheritdoc/>
        public override async Task Connect(CancellationToken cancellationToken)
        {
            var path = FindTraceFile(this.options.TraceFileName);
            await Task.Delay(TimeSpan.FromSeconds(this.options.ConnectDelay), cancellationToken).ConfigureAwait(false);
            this.decoder = new H264Decoder(new H264DecoderOptions(), TimeSpan.FromSeconds(0.1));
            this.feed = this.Feed(path, this.decoder);
            await this.decoder.FirstFrame.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public override async Task Disconnect(CancellationToken cancellationToken)
        {
            this.stop.Cancel();
            await (this.feed ?? Task.CompletedTask).ConfigureAwait(false);
            this.decoder?.Dispose();
            await Task.Delay(TimeSpan.FromSeconds(this.options.DisconnectDelay), cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public override VncFramebuffer Capture() => this.decoder?.Frame ?? throw new InvalidOperationException("The demo connection is not connected.");

        private async Task Feed(string path, H264Decoder decoder)
        {
            try
            {
                // A trace starts with its parameter sets and a key frame, so it can follow its own end; an empty one ends the stream.
                for (long length = 1; length > 0;)
                {
                    using var trace = File.OpenRead(path);
                    length = trace.Length;
                    await trace.CopyToAsync(decoder.Input, this.stop.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException)
            {
            }
            finally
            {
                decoder.Input.Dispose();
            }
        }
    }
}
