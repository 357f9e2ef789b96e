using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Kaponata.Multimedia.FFmpeg;
using Keysight.Vnc.RemoteViewing;
using Microsoft.Extensions.Logging;

namespace Keysight.Gateways.Demo
{
    /// <summary>
    /// Plays an H.264 trace file (as --videoTraceFile writes it) as the screen of a simulated device, from the start again at its end.
    /// </summary>
    public class DemoVncConnection : VncConnection
    {
        private static readonly TimeSpan FrameInterval = TimeSpan.FromSeconds(1.0 / 25);
        private readonly DemoOptions options;
        private readonly ILogger<DemoVncConnection> logger;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly TaskCompletionSource firstFrame = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        private VncFramebuffer? framebuffer;
        private Task? player;

        /// <summary>
        /// Initializes a new instance of the <see cref="DemoVncConnection"/> class.
        /// </summary>
        public DemoVncConnection(DemoOptions options, ILogger<DemoVncConnection> logger)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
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
                : !Path.IsPathRooted(file) && File.Exists(besideProgram) ? besideProgram
                : throw new FileNotFoundException($"The trace file '{file}' was found neither in the current directory nor beside the program.", file);
        }

        /// <inheritdoc/>
        public override async Task Connect(CancellationToken cancellationToken)
        {
            var path = FindTraceFile(this.options.TraceFileName);
            await Task.Delay(TimeSpan.FromSeconds(this.options.ConnectDelay), cancellationToken).ConfigureAwait(false);
            this.logger.LogInformation("Playing {Path}", path);
            var decoder = new H264Decoder(new H264DecoderOptions());
            this.player = Task.WhenAll(this.Feed(path, decoder), this.ReadFrames(decoder)).ContinueWith(
                t =>
                {
                    decoder.Dispose();
                    var error = t.Exception?.InnerException ?? new InvalidDataException($"The trace file '{path}' holds no frame.");
                    if (!this.firstFrame.TrySetException(error) && !this.stop.IsCancellationRequested)
                    {
                        this.logger.LogWarning("The playback of {Path} ended: {Message}", path, error.Message);
                    }
                },
                TaskScheduler.Default);
            await this.firstFrame.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public override async Task Disconnect(CancellationToken cancellationToken)
        {
            this.stop.Cancel();
            if (this.player is not null)
            {
                await this.player.ConfigureAwait(false);
            }

            await Task.Delay(TimeSpan.FromSeconds(this.options.DisconnectDelay), cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public override VncFramebuffer Capture() => this.framebuffer ?? throw new InvalidOperationException("The demo connection is not connected.");

        private async Task Feed(string path, H264Decoder decoder)
        {
            try
            {
                // A trace starts with its parameter sets and a key frame, so it can follow its own end.
                while (true)
                {
                    using var trace = File.OpenRead(path);
                    if (trace.Length == 0)
                    {
                        return;
                    }

                    await trace.CopyToAsync(decoder.Input, this.stop.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (this.stop.IsCancellationRequested && ex is OperationCanceledException or IOException)
            {
            }
            finally
            {
                decoder.Input.Dispose();
            }
        }

        private async Task ReadFrames(H264Decoder decoder)
        {
            try
            {
                await foreach (var frame in decoder.ReadFramesAsync(this.stop.Token).ConfigureAwait(false))
                {
                    this.framebuffer = frame;
                    this.firstFrame.TrySetResult();
                    await Task.Delay(FrameInterval, this.stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (this.stop.IsCancellationRequested)
            {
            }
        }
    }
}
