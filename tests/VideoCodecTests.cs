using System;
using System.Linq;
using GarriTor;
using GarriTor.Decoder;
using GarriTor.Encoder;
using Xunit;

namespace GarriTor.Tests
{
    public class VideoCodecTests
    {
        private const int Width = 16, Height = 8;

        private static MediaBuffer<byte> Picture(int seed, int frame)
        {
            byte[] data = new byte[Width * Height * 3 / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)(i * seed + frame);
            return new MediaBuffer<byte>(data) { StartTime = TimeSpan.FromMilliseconds(40 * frame), EndTime = TimeSpan.FromMilliseconds(40 * frame + 40) };
        }

        [Theory]
        [InlineData(Codec.CODEC_H263)]
        [InlineData(Codec.CODEC_MPEG4)]
        [InlineData(Codec.CODEC_H265)]
        [InlineData(Codec.CODEC_WMV3)]
        [InlineData(Codec.CODEC_VP8)]
        [InlineData(Codec.CODEC_VP9)]
        public void EncodedPictureDecodesToTheSamePicture(Codec codec)
        {
            using (IVideoEncoderBase encoder = VideoEncoderFactory.CreateEncoder(codec))
            {
                var config = encoder.Init(new VideoEncoderConfiguration { Width = Width, Height = Height, KeyFrameInterval = 2 });
                Assert.Equal(CodecOperationStatus.Ok, config.InitializationStatus);
                MediaBuffer<byte> info = encoder.GetDecoderConfigurationInfo();
                var track = new TrackInfo { Codec = encoder.Codec, Width = Width, Height = Height,
                    DecoderSpecificData = info == null ? null : new DecoderSpecificData(info.Buffer.ToArray()) };
                using (IVideoDecoderBase decoder = VideoDecoderFactory.CreateDecoder(track))
                {
                    for (int frame = 0; frame < 3; frame++)
                    {
                        MediaBuffer<byte> picture = Picture(7, frame);
                        Assert.Equal(CodecOperationStatus.Ok, encoder.Transform(picture));
                        MediaBuffer<byte> coded = Assert.Single(encoder.OutputQueue);
                        Assert.Equal(frame % 2 == 0, coded.IsKeyFrame);
                        Assert.Equal(picture.StartTime, coded.StartTime);
                        Assert.Equal(CodecOperationStatus.Ok, decoder.Transform(coded));
                        var decoded = Assert.IsAssignableFrom<PictureMediaBuffer>(Assert.Single(decoder.OutputQueue));
                        Assert.Equal(picture.Buffer.ToArray(), decoded.Buffer.ToArray());
                        Assert.Equal(Width, decoded.Width);
                    }
                }
            }
        }
    }
}
