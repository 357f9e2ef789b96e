namespace Keysight.Gateways.Android
{
    /// <summary>
    /// The settings of an Android connection.
    /// </summary>
    public class AndroidOptions : GatewayConnectionOptions
    {
        /// <summary>
        /// Gets or sets the adb path.
        /// </summary>
        public string AdbPath { get; set; }

        /// <summary>
        /// Gets or sets the serial.
        /// </summary>
        public string Serial { get; set; }

        /// <summary>
        /// Gets or sets the video trace file.
        /// </summary>
        public string VideoTraceFile { get; set; }

        /// <summary>
        /// Gets or sets the extensions version.
        /// </summary>
        public AndroidExtensionsVersion ExtensionsVersion { get; set; }

        /// <summary>
        /// Gets or sets the scr cpy options.
        /// </summary>
        public Kaponata.Android.ScrCpy.ScrCpyOptions ScrCpyOptions { get; set; }

        /// <summary>
        /// Gets or sets the detect color space.
        /// </summary>
        public bool DetectColorSpace { get; set; }

        /// <summary>
        /// Gets or sets the h264decoder options.
        /// </summary>
        public Kaponata.Multimedia.FFmpeg.H264DecoderOptions H264DecoderOptions { get; set; }
    }
}
