namespace GarriTor.Rtmp
{
    /// <summary>
    /// What <see cref="RtmpPublish"/> publishes, and where.
    /// </summary>
    public class RtmpPublisherConfiguration
    {
        /// <summary>
        /// rtmp://host:port/app/stream-key; the port is 1935 when left out.
        /// </summary>
        public string ServerUrl { get; set; }

        /// <summary>
        /// The H.264 video track, or null to publish no video.
        /// </summary>
        public RtmpVideoConfiguration VideoConfiguration { get; set; }

        /// <summary>
        /// The AAC audio track, or null to publish no audio.
        /// </summary>
        public RtmpAudioConfiguration AudioConfiguration { get; set; }
    }

    /// <summary>
    /// An H.264 video track: the metadata and the AVC sequence header are built from it.
    /// </summary>
    public class RtmpVideoConfiguration
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public double FrameRate { get; set; }

        /// <summary>
        /// Bits per second.
        /// </summary>
        public int BitRate { get; set; }

        /// <summary>
        /// The H.264 parameter sets (SPS and PPS, Annex B), as an encoder's
        /// GetDecoderConfigurationInfo gives them.
        /// </summary>
        public DecoderSpecificData DecoderSpecificData { get; set; }
    }

    /// <summary>
    /// An AAC audio track: the metadata and the AAC sequence header are built from it.
    /// </summary>
    public class RtmpAudioConfiguration
    {
        public int SampleRate { get; set; }

        public int Channels { get; set; }

        /// <summary>
        /// The AAC decoder configuration (AudioSpecificConfig).
        /// </summary>
        public byte[] AudioSpecificConfig { get; set; }
    }
}
