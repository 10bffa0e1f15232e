namespace GarriTor.Rtmp
{
    using System;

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
        /// Sends a video frame: one H.264 access unit in Annex B, as H264Encoder gives it, a key
        /// frame when IsKeyFrame is set, at its StartTime.
        /// </summary>
        public void PublishVideoFrame(MediaBuffer<byte> frame)
        {
            if (!startPublishCalled)
            {
                throw new RtmpException("StartPublish must be called before PublishVideoFrame can be called.");
            }

            this.pub->PublishVideoFrame(frame.Buffer.ToArray(), frame.IsKeyFrame, Timestamp(frame));
        }

        /// <summary>
        /// Sends an audio frame: one raw AAC frame of the configured AudioSpecificConfig, at its
        /// StartTime.
        /// </summary>
        public void PublishAudioFrame(MediaBuffer<byte> frame)
        {
            if (!startPublishCalled)
            {
                throw new RtmpException("StartPublish must be called before PublishAudioFrame can be called.");
            }

            this.pub->PublishAudioFrame(frame.Buffer.ToArray(), Timestamp(frame));
        }

        /// <summary>
        /// The frame's StartTime in whole milliseconds, the RTMP timestamp.
        /// </summary>
        private static uint Timestamp(MediaBuffer<byte> frame)
        {
            return (uint)Math.Round(frame.StartTime.TotalMilliseconds);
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
