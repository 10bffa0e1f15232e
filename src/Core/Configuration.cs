using System.Collections.Generic;

namespace GarriTor
{
    /// <summary>
    /// One track of a container or stream: its number, codec and format.
    /// </summary>
    public class TrackInfo
    {
        public int TrackNumber { get; set; }

        public Codec Codec { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public double FrameRate { get; set; }

        public int SampleRate { get; set; }

        public int Channels { get; set; }

        public int BitsPerSample { get; set; }

        public DecoderSpecificData DecoderSpecificData { get; set; }
    }

    /// <summary>
    /// Codec set-up data (parameter sets) of a track, kept as Annex B: each unit behind a
    /// 00 00 00 01 or 00 00 01 start code.
    /// </summary>
    public class DecoderSpecificData
    {
        private readonly byte[] data;

        public DecoderSpecificData(byte[] annexB)
        {
            data = annexB;
        }

        public OffsetBuffer<byte> ToBinaryRepresentation(DecoderSpecificDataOutputType type)
        {
            return new OffsetBuffer<byte>(data);
        }

        /// <summary>
        /// The units of Annex B data, each without its start code (00 00 01 or 00 00 00 01). A
        /// unit never ends in a zero byte, so the zero that opens a four-byte start code is not
        /// taken into the unit before it.
        /// </summary>
        internal static List<OffsetBuffer<byte>> SplitAnnexB(byte[] annexB)
        {
            var units = new List<OffsetBuffer<byte>>();
            int start = -1;
            for (int i = 0; i + 2 < annexB.Length; i++)
            {
                if (annexB[i] == 0 && annexB[i + 1] == 0 && annexB[i + 2] == 1)
                {
                    AddUnit(units, annexB, start, i);
                    start = i + 3;
                    i += 2;
                }
            }
            AddUnit(units, annexB, start, annexB.Length);
            return units;
        }

        private static void AddUnit(List<OffsetBuffer<byte>> units, byte[] data, int start, int end)
        {
            if (start < 0)
                return;
            while (end > start && data[end - 1] == 0)
                end--;
            if (end > start)
                units.Add(new OffsetBuffer<byte>(data, start, end - start));
        }
    }

    public class VideoDecoderConfiguration
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public DecoderSpecificData DecoderSpecificData { get; set; }

        public StreamSources VideoSource { get; set; }

        public Encapsulation Encapsulation { get; set; }

        public CodecOperationStatus InitializationStatus { get; set; }
    }

    public class H264VideoDecoderConfiguration : VideoDecoderConfiguration
    {
        public bool HardwareAccelerated { get; set; }
    }

    public class H265VideoDecoderConfiguration : VideoDecoderConfiguration
    {
        public int WppWorkerThreads { get; set; }
    }

    public class VideoEncoderConfiguration
    {
        public int Width { get; set; }

        public int Height { get; set; }

        /// <summary>
        /// Frames from one key frame to the next; 1 makes every frame a key frame.
        /// </summary>
        public int KeyFrameInterval { get; set; } = 30;

        public CodecOperationStatus InitializationStatus { get; set; }
    }

    public class H264VideoEncoderConfiguration : VideoEncoderConfiguration
    {
        public H264EncoderMode Mode { get; set; }
    }

    public class AudioDecoderConfiguration
    {
    }

    public static class DecoderConfigurationFactory
    {
        /// <summary>
        /// The decoder configuration for a track: the H.264 and H.265 kinds for those codecs.
        /// </summary>
        public static VideoDecoderConfiguration CreateVideoConfiguration(TrackInfo info)
        {
            VideoDecoderConfiguration config;
            if (info.Codec == Codec.H264)
                config = new H264VideoDecoderConfiguration();
            else if (info.Codec == Codec.H265)
                config = new H265VideoDecoderConfiguration();
            else
                config = new VideoDecoderConfiguration();
            config.Width = info.Width;
            config.Height = info.Height;
            config.DecoderSpecificData = info.DecoderSpecificData;
            return config;
        }
    }
}
