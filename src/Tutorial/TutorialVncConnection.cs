using System;
using System.Threading;
using System.Threading.Tasks;
using Keysight.Vnc.RemoteViewing;

namespace Keysight.Gateways.Tutorial
{
    /// <summary>
    /// Serves the tutorial screen. Its art is not part of this program, so a blank screen of the tutorial's size stands in.
    /// </summary>
    public class TutorialVncConnection : VncConnection
    {
        private const int Width = 1024;
        private const int Height = 768;
        private readonly VncFramebuffer framebuffer = new VncFramebuffer(Width, Height, new byte[Width * Height * 4]);

        /// <inheritdoc/>
        public override string Name => "Tutorial";

        /// <inheritdoc/>
        public override Task Connect(CancellationToken cancellationToken)
        {
            Array.Fill<byte>(this.framebuffer.Pixels, 0xFF);
            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        public override VncFramebuffer Capture() => this.framebuffer;
    }
}
