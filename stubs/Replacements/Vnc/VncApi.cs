// Stand-in for the Keysight VNC library (not served by any registry): the types the gateway
// program calls, backed by a small managed RFB server in this folder.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Kaponata.TurboJpeg;

namespace Keysight.Vnc.RemoteViewing
{
    /// <summary>
    /// A VNC server that accepts RFB clients.
    /// </summary>
    public interface IVncServer
    {
        /// <summary>
        /// Gets the endpoint on which the server listens, once started.
        /// </summary>
        EndPoint? EndPoint { get; }

        /// <summary>
        /// Listens on <paramref name="endPoint"/> and serves every client until stopped. The returned inner task completes when serving ends.
        /// </summary>
        Task<Task> StartAsync(IPEndPoint endPoint, CancellationToken cancellationToken);

        /// <summary>
        /// Listens on <paramref name="endPoint"/> for the (reverse) connection and serves clients until stopped.
        /// </summary>
        Task<Task> StartReverseAsync(IPEndPoint endPoint, CancellationToken cancellationToken);

        /// <summary>
        /// Listens on <paramref name="endPoint"/> and stops serving after the first session ends.
        /// </summary>
        Task<Task> StartSingleAsync(IPEndPoint endPoint, CancellationToken cancellationToken);

        /// <summary>
        /// Stops listening and closes every session.
        /// </summary>
        Task StopAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// The screen a VNC server serves and the sink of the input its clients send.
    /// </summary>
    public interface IVncFramebufferSource
    {
        /// <summary>
        /// Gets the desktop name sent in ServerInit.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Returns the current screen.
        /// </summary>
        VncFramebuffer Capture();

        /// <summary>
        /// Handles a pointer event.
        /// </summary>
        void HandlePointer(int x, int y, int buttonMask);

        /// <summary>
        /// Handles a key event.
        /// </summary>
        void HandleKey(bool down, uint keySym);
    }

    /// <summary>
    /// A screen: 32-bit pixels in B, G, R, X byte order, row after row.
    /// </summary>
    public record VncFramebuffer(int Width, int Height, byte[] Pixels);
}

namespace Keysight.Vnc.Encodings
{
    /// <summary>
    /// Parameters of the JPEG compression used by the Tight encoding.
    /// </summary>
    public class JpegParameters
    {
        /// <summary>
        /// Gets or sets the chrominance subsampling.
        /// </summary>
        public TJSubsamplingOption Subsampling { get; set; } = TJSubsamplingOption.Chrominance420;
    }
}

namespace Keysight.Vnc.Security
{
    /// <summary>
    /// Options of the VNC authentication security type.
    /// </summary>
    public class VncAuthenticationOptions
    {
        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        public string Password { get; set; }
    }

    /// <summary>
    /// Options of the VeNCrypt security type.
    /// </summary>
    public class VeNCryptSecurityOptions(X509Certificate2 certificate)
    {
        /// <summary>
        /// Gets the server certificate.
        /// </summary>
        public X509Certificate2 Certificate { get; } = certificate;
    }

    /// <summary>
    /// Options of the RSA-AES security type.
    /// </summary>
    public class RsaAesSecurityOptions(RSA key, string password)
    {
        /// <summary>
        /// Gets the server key.
        /// </summary>
        public RSA Key { get; } = key;

        /// <summary>
        /// Gets the password.
        /// </summary>
        public string Password { get; } = password;
    }
}

namespace Kaponata.TurboJpeg
{
    /// <summary>
    /// Chrominance subsampling of a JPEG image.
    /// </summary>
    public enum TJSubsamplingOption
    {
        Chrominance444 = 0,
        Chrominance422 = 1,
        Chrominance420 = 2,
        Gray = 3,
        Chrominance440 = 4,
        Chrominance411 = 5,
    }
}
