using System.Threading;
using System.Threading.Tasks;
using Keysight.Vnc.RemoteViewing;

namespace Keysight.Gateways
{
    /// <summary>
    /// The connection of a gateway to its device: the screen it serves and the input it receives.
    /// </summary>
    public abstract class VncConnection : IVncFramebufferSource
    {
        /// <inheritdoc/>
        public virtual string Name => "Eggplant Gateway";

        /// <summary>
        /// Connects to the device.
        /// </summary>
        public abstract Task Connect(CancellationToken cancellationToken);

        /// <summary>
        /// Disconnects from the device.
        /// </summary>
        public virtual Task Disconnect(CancellationToken cancellationToken) => Task.CompletedTask;

        /// <inheritdoc/>
        public abstract VncFramebuffer Capture();

        /// <inheritdoc/>
        public virtual void HandlePointer(int x, int y, int buttonMask)
        {
        }

        /// <inheritdoc/>
        public virtual void HandleKey(bool down, uint keySym)
        {
        }
    }
}
