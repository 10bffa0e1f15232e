namespace GarriTor.Rtmp
{
    public unsafe partial class RtmpPublish
    {
        /// <summary>
        /// Keeps the configuration that <see cref="StartPublish"/> publishes and points the
        /// publisher at its server.
        /// </summary>
        public void Init(RtmpPublisherConfiguration configuration)
        {
            publisherConfiguration = configuration;
            this.pub->SetServerUrl(configuration.ServerUrl);
            initCalled = true;
        }

        /// <summary>
        /// Sends @setDataFrame onMetaData with the settings of the tracks the configuration has.
        /// </summary>
        private void PublishMetaData()
        {
            RtmpVideoConfiguration video = publisherConfiguration.VideoConfiguration;
            RtmpAudioConfiguration audio = publisherConfiguration.AudioConfiguration;
            this.pub->PublishMetaData(
                video != null, video?.Width ?? 0, video?.Height ?? 0, video?.FrameRate ?? 0, video?.BitRate ?? 0,
                audio != null, audio?.SampleRate ?? 0, audio?.Channels ?? 0);
        }

        /// <summary>
        /// Sends the AVC sequence header built from the H.264 parameter sets.
        /// </summary>
        private void PublishVideoParameters(RtmpVideoConfiguration video)
        {
            byte[] parameterSets = video.DecoderSpecificData?.ToBinaryRepresentation(DecoderSpecificDataOutputType.AnnexB).ToArray();
            this.pub->PublishVideoParameters(parameterSets);
        }

        /// <summary>
        /// Sends the AAC sequence header.
        /// </summary>
        private void PublishAudioParameters(RtmpAudioConfiguration audio)
        {
            this.pub->PublishAudioParameters(audio.AudioSpecificConfig);
        }
    }
}
