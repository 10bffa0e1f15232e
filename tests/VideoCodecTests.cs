/*
 * Runs the codec layer end to end on small synthetic pictures: encoders from VideoEncoderFactory
 * encode them, decoders from VideoDecoderFactory or built directly decode them, and the tests
 * check that bytes, timing, key-frame flags, picture format and predicted frame types survive. The
 * helpers Picture, Track and Encoder share one fixed picture size, so every encoder and decoder
 * agrees on dimensions. Other tests pin which type each factory returns per codec and for unlisted
 * codecs, how init failures and bad input surface, that audio codecs tolerate a second Dispose,
 * and that debug logging follows LogProvider.DebugSwitch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using GarriTor.Decoder;
using GarriTor.Encoder;
using GarriTor.Logging;
using Xunit;

namespace GarriTor.Tests
{
    public class VideoCodecTests
    {
        /// <summary>
        /// The VP8 test expects width 15 to be refused, so these dimensions must stay acceptable to
        /// every encoder used here.
        /// </summary>
        private const int Width = 16, Height = 8;

        /// <summary>
        /// Size is Width*Height*bytesPerPixelTimesTwo/2: the default 3 gives 16*8*3/2 = 192 bytes
        /// and 6 gives 384. The round-trip test expects these to decode as Nv12 and Rgb24
        /// respectively. The byte pattern i*7+frame differs per frame, and frame n spans 40n to
        /// 40n+40 ms, so frame 2 runs from 80 to 120 ms.
        /// </summary>
        private static MediaBuffer<byte> Picture(int frame, int bytesPerPixelTimesTwo = 3)
        {
            byte[] data = new byte[Width * Height * bytesPerPixelTimesTwo / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)(i * 7 + frame);
            return new MediaBuffer<byte>(data) { StartTime = TimeSpan.FromMilliseconds(40 * frame), EndTime = TimeSpan.FromMilliseconds(40 * frame + 40) };
        }

        /// <summary>
        /// With no parameter sets, DecoderSpecificData stays null; the H265 test relies on that
        /// case to show the decoder refusing coded input.
        /// </summary>
        private static TrackInfo Track(Codec codec, MediaBuffer<byte> parameterSets = null)
        {
            return new TrackInfo { Codec = codec, Width = Width, Height = Height,
                DecoderSpecificData = parameterSets == null ? null : new DecoderSpecificData(parameterSets.Buffer.ToArray()) };
        }

        /// <summary>
        /// KeyFrameInterval 2 is why the round-trip test expects frames 0 and 2 to be key frames
        /// and frame 1 not. Only H264 gets the subclass that carries mode; for other codecs mode is
        /// ignored. Init is asserted here so a bad setup fails at creation rather than mid-test.
        /// </summary>
        private static IVideoEncoderBase Encoder(Codec codec, H264EncoderMode mode = H264EncoderMode.Software)
        {
            IVideoEncoderBase encoder = VideoEncoderFactory.CreateEncoder(codec);
            VideoEncoderConfiguration config = codec == Codec.CODEC_H264
                ? new H264VideoEncoderConfiguration { Mode = mode }
                : new VideoEncoderConfiguration();
            config.Width = Width;
            config.Height = Height;
            config.KeyFrameInterval = 2;
            Assert.Equal(CodecOperationStatus.Ok, encoder.Init(config).InitializationStatus);
            return encoder;
        }

        private static VideoFrameType LastType(IVideoEncoderBase encoder)
        {
            // Any encoder that is neither H264Encoder nor APVideoEncoderBase makes the cast throw,
            // so callers pass only H263, MPEG4 or H264 encoders.
            return encoder is H264Encoder h264 ? h264.LastEncodedFrameType : ((APVideoEncoderBase)encoder).LastEncodedFrameType;
        }

        /// <summary>
        /// Rows with predictReadsType false skip only the Predict check; encode, decode and byte
        /// comparison still run for them.
        /// </summary>
        [Theory]
        [InlineData(Codec.CODEC_H263, H264EncoderMode.Software, true)]
        [InlineData(Codec.CODEC_MPEG4, H264EncoderMode.Software, true)]
        [InlineData(Codec.CODEC_H264, H264EncoderMode.Software, true)]
        [InlineData(Codec.CODEC_H264, H264EncoderMode.Accelerated, true)]
        [InlineData(Codec.CODEC_H265, H264EncoderMode.Software, false)]
        [InlineData(Codec.CODEC_WMV3, H264EncoderMode.Software, false)]
        [InlineData(Codec.CODEC_VP8, H264EncoderMode.Software, false)]
        [InlineData(Codec.CODEC_VP9, H264EncoderMode.Software, false)]
        public void EncodedPicturesDecodeToThemselvesAndPredictAgrees(Codec codec, H264EncoderMode mode, bool predictReadsType)
        {
            // The decoder's track uses encoder.Codec, the track-side value such as H264 for
            // CODEC_H264, together with the encoder's own parameter sets.
            using (IVideoEncoderBase encoder = Encoder(codec, mode))
            using (IVideoDecoderBase decoder = VideoDecoderFactory.CreateDecoder(Track(encoder.Codec, encoder.GetDecoderConfigurationInfo())))
            {
                for (int frame = 0; frame < 3; frame++)
                {
                    MediaBuffer<byte> picture = Picture(frame, frame == 2 ? 6 : 3);
                    Assert.Equal(CodecOperationStatus.Ok, encoder.Transform(picture));
                    // Assert.Single after every call means the queue must hold only the latest
                    // output rather than accumulate across frames.
                    MediaBuffer<byte> coded = Assert.Single(encoder.OutputQueue);
                    Assert.Equal(frame != 1, coded.IsKeyFrame);
                    Assert.Equal(picture.EndTime, coded.EndTime);
                    if (predictReadsType)
                        Assert.Equal(LastType(encoder), decoder.Predict(coded));

                    Assert.Equal(CodecOperationStatus.Ok, decoder.Transform(coded));
                    PictureMediaBuffer decoded = Assert.IsAssignableFrom<PictureMediaBuffer>(Assert.Single(decoder.OutputQueue));
                    // Exact byte equality: the round trip must be lossless for every codec row.
                    Assert.Equal(picture.Buffer.ToArray(), decoded.Buffer.ToArray());
                    Assert.Equal(frame == 2 ? PictureFormat.Rgb24 : PictureFormat.Nv12, decoded.Format);
                    Assert.Equal(new[] { Width, Height }, new[] { decoded.Width, decoded.Height });
                }
            }
        }

        [Fact]
        public void EncoderFrameTypesAndDecoderConfigurationFollowTheCodec()
        {
            using (IVideoEncoderBase h263 = Encoder(Codec.CODEC_H263))
            using (IVideoEncoderBase mpeg4 = Encoder(Codec.CODEC_MPEG4))
            using (IVideoEncoderBase h264 = Encoder(Codec.CODEC_H264))
            {
                // Before any Transform the last frame type is Unknown.
                Assert.Equal(VideoFrameType.Unknown, LastType(h264));
                // Each encoder appears twice, so each encodes two frames; with interval 2 the
                // second is not a key frame, giving PictureNonIntraCoded for H263 and P for MPEG4.
                foreach (var encoder in new[] { h263, mpeg4, h264, h263, mpeg4, h264 })
                    encoder.Transform(Picture(0));
                Assert.Equal(VideoFrameType.PictureNonIntraCoded, LastType(h263));
                Assert.Equal(VideoFrameType.P, LastType(mpeg4));
                // H263 offers no decoder configuration, unlike H264 whose parameter sets a fresh
                // decoder classifies as CodingLayerInit.
                Assert.Null(h263.GetDecoderConfigurationInfo());
                MediaBuffer<byte> spsPps = h264.GetDecoderConfigurationInfo();
                Assert.Equal(VideoFrameType.CodingLayerInit, VideoDecoderFactory.CreateDecoder(Track(Codec.H264)).Predict(spsPps));
            }
        }

        [Fact]
        public void H265DecoderNeedsTheParameterSetsOfTheTrack()
        {
            using (IVideoEncoderBase encoder = Encoder(Codec.CODEC_H265))
            {
                encoder.Transform(Picture(0));
                MediaBuffer<byte> coded = encoder.OutputQueue[0];
                // Creating the decoder without parameter sets still succeeds; only Transform
                // reports InvalidArgument.
                using (var without = VideoDecoderFactory.CreateDecoder(Track(Codec.H265)))
                    Assert.Equal(CodecOperationStatus.InvalidArgument, without.Transform(coded));
                using (var with = VideoDecoderFactory.CreateDecoder(Track(Codec.H265, encoder.GetDecoderConfigurationInfo())))
                    Assert.Equal(CodecOperationStatus.Ok, with.Transform(coded));
            }
        }

        [Fact]
        public void AcceleratedH264DecoderWorksWhenCreatedDirectly()
        {
            using (IVideoEncoderBase encoder = Encoder(Codec.CODEC_H264))
            using (var decoder = new H264DecoderAccelerated())
            {
                // The accelerated decoder is initialised by hand through
                // DecoderConfigurationFactory instead of the factory's Init.
                Assert.Equal(CodecOperationStatus.Ok, decoder.Init(DecoderConfigurationFactory.CreateVideoConfiguration(Track(Codec.H264))).InitializationStatus);
                encoder.Transform(Picture(0));
                Assert.Equal(VideoFrameType.PictureIntraCoded, decoder.Predict(encoder.OutputQueue[0]));
                Assert.Equal(CodecOperationStatus.Ok, decoder.Transform(encoder.OutputQueue[0]));
                // Picture is deterministic, so calling Picture(0) again rebuilds the exact input
                // bytes for comparison.
                Assert.Equal(Picture(0).Buffer.ToArray(), decoder.OutputQueue[0].Buffer.ToArray());
            }
        }

        [Theory]
        [InlineData(Codec.H263, typeof(H263Decoder))]
        [InlineData(Codec.MPEG4Video, typeof(MPEG4Decoder))]
        [InlineData(Codec.H264, typeof(H264Decoder))]
        [InlineData(Codec.H265, typeof(H265Decoder))]
        [InlineData(Codec.VC1, typeof(VC1Decoder))]
        [InlineData(Codec.VP8, typeof(VP8Decoder))]
        [InlineData(Codec.VP9, typeof(VP9Decoder))]
        [InlineData(Codec.SnapShot, typeof(NullVideoDecoder))]
        [InlineData(Codec.JPEG, typeof(NullVideoDecoder))]
        [InlineData(Codec.Theora, null)]
        [InlineData(Codec.MPEG2Video, null)]
        public void DecoderFactoryGivesInitialisedDecodersOrNull(Codec codec, Type type)
        {
            IVideoDecoderBase decoder = VideoDecoderFactory.CreateDecoder(Track(codec));
            Assert.Equal(type, decoder?.GetType());
            Assert.IsType(type ?? typeof(NullVideoDecoder), VideoDecoderFactory.CreateDecoder(codec));
            decoder?.Dispose();
        }

        [Fact]
        public void NullDecoderPassesInputThroughAndUnlistedCodecsGetIt()
        {
            // Even an audio codec yields a NullVideoDecoder from the Codec overload.
            IVideoDecoderBase decoder = VideoDecoderFactory.CreateDecoder(Codec.AAC);
            Assert.IsType<NullVideoDecoder>(decoder);
            MediaBuffer<byte> input = Picture(1);
            Assert.Equal(CodecOperationStatus.Ok, decoder.Transform(input));
            // Assert.Same requires the very input instance in the output queue, not a copy.
            Assert.Same(input, Assert.Single(decoder.OutputQueue));
        }

        [Fact]
        public void DecoderFactoryFailsItsPreconditionWhenInitFails()
        {
            // A track with only the codec set fails Init, and the factory turns that into an
            // InvalidOperationException with this exact message.
            var track = new TrackInfo { Codec = Codec.H263 };
            var error = Assert.Throws<InvalidOperationException>(() => VideoDecoderFactory.CreateDecoder(track));
            Assert.Equal("Failed to initialize decoder.", error.Message);
        }

        [Theory]
        [InlineData(Codec.CODEC_H263, typeof(H263Encoder), Codec.H263)]
        [InlineData(Codec.CODEC_MPEG4, typeof(MPEG4Encoder), Codec.MPEG4Video)]
        [InlineData(Codec.CODEC_H264, typeof(H264Encoder), Codec.H264)]
        [InlineData(Codec.CODEC_H265, typeof(H265Encoder), Codec.H265)]
        [InlineData(Codec.CODEC_WMV3, typeof(VC1Encoder), Codec.VC1)]
        [InlineData(Codec.CODEC_VP9, typeof(VP9Encoder), Codec.VP9)]
        [InlineData(Codec.CODEC_MPEG2, null, Codec.NONE)]
        [InlineData(Codec.CODEC_WMV1, null, Codec.NONE)]
        public void EncoderFactoryGivesTheListedEncoders(Codec codec, Type type, Codec encoderCodec)
        {
            // Encoder factory keys are CODEC_* values, while each encoder reports the track-side
            // Codec; CODEC_MPEG2 and CODEC_WMV1 give null.
            IVideoEncoderBase encoder = VideoEncoderFactory.CreateEncoder(codec);
            Assert.Equal(type, encoder?.GetType());
            if (encoder != null)
                Assert.Equal(encoderCodec, encoder.Codec);
            encoder?.Dispose();
        }

        [Fact]
        public void EncodersRefuseWrongConfigurationsAndPictures()
        {
            // H264Encoder needs H264VideoEncoderConfiguration; the plain base configuration is
            // refused as InvalidConfiguration.
            using (var h264 = new H264Encoder())
                Assert.Equal(CodecOperationStatus.InvalidConfiguration,
                    h264.Init(new VideoEncoderConfiguration { Width = Width, Height = Height }).InitializationStatus);
            using (var vp8 = new VP8Encoder())
            {
                // Transform before Init is refused with InvalidArgument rather than throwing.
                Assert.Equal(CodecOperationStatus.InvalidArgument, vp8.Transform(Picture(0)));
                Assert.Equal(CodecOperationStatus.UnsupportedVideoSizeViolation,
                    vp8.Init(new VideoEncoderConfiguration { Width = 15, Height = Height }).InitializationStatus);
                // Its result is not asserted; it only readies the encoder so the next call tests
                // the input-size check, where 10 bytes cannot fill a 16x8 picture.
                vp8.Init(new VideoEncoderConfiguration { Width = Width, Height = Height });
                Assert.Equal(CodecOperationStatus.InvalidArgument, vp8.Transform(new MediaBuffer<byte>(new byte[10])));
            }
        }

        [Theory]
        [InlineData(Codec.H264, new byte[] { 0, 0, 1, 0x65 })]
        [InlineData(Codec.H264, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 })]
        [InlineData(Codec.H264, new byte[] { 0, 0, 1, 0x66, 0, 0, 1, 0x65, 0 })]
        [InlineData(Codec.H263, new byte[] { 0, 0, 0x80, 2 })]
        [InlineData(Codec.MPEG4Video, new byte[] { 0, 0, 1, 0xB6 })]
        [InlineData(Codec.VC1, new byte[] { 0, 0, 1, 0x0D, 0 })]
        public void PredictGivesUnknownWhereItFindsNoFrameType(Codec codec, byte[] data)
        {
            // For each of these inputs the decoder must answer Unknown instead of throwing or
            // guessing.
            Assert.Equal(VideoFrameType.Unknown, VideoDecoderFactory.CreateDecoder(Track(codec)).Predict(new MediaBuffer<byte>(data)));
        }

        [Theory]
        [InlineData(new byte[] { 0, 0, 1, 0xB6, 0x80, 9 }, VideoFrameType.B)]
        [InlineData(new byte[] { 7, 0, 0, 1, 0xB6, 0xC0, 9 }, VideoFrameType.S)]
        public void Mpeg4PredictReadsTheVopCodingType(byte[] data, VideoFrameType type)
        {
            // The second row has one extra byte before the same four-byte sequence as the first,
            // so Predict must search the buffer rather than read at offset 0.
            Assert.Equal(type, new MPEG4Decoder().Predict(new MediaBuffer<byte>(data)));
        }

        [Fact]
        public void AudioCodecsAreMadeWithTheirCodecAndReleasedOnce()
        {
            Codec[] listed = { Codec.WMA_Pro, Codec.WMA_V9, Codec.AAC, Codec.MP3, Codec.Vorbis, Codec.Opus };
            // PCMA has no encoder and yields null, unlike the listed codecs.
            Assert.Null(AudioEncoderFactory.CreateEncoder(Codec.PCMA));
            var codecs = new List<IDisposable>();
            foreach (Codec listedCodec in listed)
            {
                IAudioEncoderBase encoder = AudioEncoderFactory.CreateEncoder(listedCodec);
                Assert.Equal(listedCodec, encoder.Codec);
                codecs.Add(encoder);
            }
            codecs.AddRange(new IDisposable[] { new MP3Decoder(), new DTSDecoder(), new OpusDecoder(), new VorbisDecoder(),
                new AC3Decoder(), new WMADecoder(), new WMAProDecoder() });
            foreach (IDisposable codec in codecs)
            {
                // The second Dispose must not throw, for encoders and decoders alike.
                codec.Dispose();
                codec.Dispose();
            }
        }

        /// <summary>
        /// Both Write and WriteLine add to Lines, so assertions see every message whichever one the
        /// logger calls.
        /// </summary>
        private sealed class Listener : TraceListener
        {
            public readonly List<string> Lines = new List<string>();
            public override void Write(string message) { Lines.Add(message); }
            public override void WriteLine(string message) { Lines.Add(message); }
        }

        private sealed class Throwing
        {
            public override string ToString() { throw new InvalidOperationException("formatted"); }
        }

        [Fact]
        public void LoggingWritesUnderTheTypeNameOnlyWhileTheSwitchIsOn()
        {
            var listener = new Listener();
            // Trace.Listeners and DebugSwitch are process-wide, which is why the finally block
            // turns the switch off and removes the listener even on failure.
            Trace.Listeners.Add(listener);
            try
            {
                LogProvider.DebugSwitch.Enabled = false;
                new LogFactory<VideoCodecTests>().Debug("{0}", new Throwing());
                Assert.Empty(listener.Lines);

                LogProvider.DebugSwitch.Enabled = true;
                using (var decoder = new H264Decoder())
                    decoder.Init(DecoderConfigurationFactory.CreateVideoConfiguration(Track(Codec.H264)));
                // Messages are prefixed with the logging class's type name and a colon.
                Assert.Contains("H264Decoder: Creating decoder instance.", listener.Lines);
                Assert.Contains("H264Decoder: initialization result OPERATION_SUCCESSFUL", listener.Lines);
            }
            finally
            {
                LogProvider.DebugSwitch.Enabled = false;
                Trace.Listeners.Remove(listener);
            }
        }
    }
}
