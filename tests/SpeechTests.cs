/*
 * Checks SpeechDecoder and SpeechEncoder. Each decoder test sets a codec once, chooses raw or RTP
 * framing and runs Init. It then compares the 16-bit samples decoded from a hex-written input with
 * values worked out in advance. NAudio's G722Codec encodes a tone, so the decoder's G.722 output
 * can be compared with the original signal, delayed. Further tests cover which codecs and bitrates
 * make Init return false, when Decode gives null, that a decoder takes one codec only, and that
 * encoder settings round-trip with sample-rate limits set by CompatibilityMode.
 */
using System;
using System.Linq;
using GarriTor;
using GarriTor.Decoder;
using GarriTor.Encoder;
using NAudio.Codecs;
using Xunit;

namespace GarriTor.Tests
{
    public class SpeechTests
    {
        private static byte[] Hex(string hex)
        {
            // Two hex digits make each byte; an odd trailing digit is ignored.
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
        }

        private static short[] Samples(OffsetBuffer<byte> pcm)
        {
            byte[] bytes = pcm.ToArray();
            short[] samples = new short[bytes.Length / 2];
            // Bytes are read as 16-bit samples in machine byte order.
            Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
            return samples;
        }

        private static SpeechDecoder Decoder(Codec codec, SpeechStreamType type = SpeechStreamType.RAW)
        {
            SpeechDecoder decoder = new SpeechDecoder();
            decoder.SetCodec(codec);
            decoder.StreamType = type;
            // Every caller needs a working decoder, so a failed Init fails the test here.
            Assert.True(decoder.Init());
            return decoder;
        }

        // G.711 table values; IMA ADPCM worked by hand from a zero state (DVI4: from its header,
        // predicted value 1000, index 0); an RTP packet with one CSRC around two mu-law bytes.
        [Theory]
        [InlineData(Codec.PCMA, SpeechStreamType.RAW, "D555AA2A", new short[] { 8, -8, 32256, -32256 })]
        [InlineData(Codec.PCMU, SpeechStreamType.RAW, "FF7E8000", new short[] { 0, -8, 32124, -32124 })]
        [InlineData(Codec.DVI_IMA_ADPCM_8K_TUG, SpeechStreamType.RAW, "778F", new short[] { 11, 41, 37, -19 })]
        [InlineData(Codec.DVI_IMA_ADPCM_ITU, SpeechStreamType.RAW, "03E80000778F", new short[] { 1011, 1041, 1037, 981 })]
        [InlineData(Codec.PCM_Float, SpeechStreamType.RAW, "0000003F000080BF00000040", new short[] { 16383, -32767, 32767 })]
        [InlineData(Codec.PCMU, SpeechStreamType.RTP, "81000001000000A00102030409090909FF80", new short[] { 0, 32124 })]
        public void DecoderGivesTheSamplesOfTheInput(Codec codec, SpeechStreamType type, string input, short[] expected)
        {
            // The DVI4 results are the 8K_TUG results plus 1000: the same two bytes, decoded from
            // the header's starting value. In the RTP case, one CSRC puts 16 header bytes before
            // the two payload bytes.
            using (SpeechDecoder decoder = Decoder(codec, type))
            {
                Assert.Equal(expected, Samples(decoder.Decode(new OffsetBuffer<byte>(Hex(input)))));
            }
        }

        [Fact]
        public void AdpcmStreamCarriesItsStateAcrossPackets()
        {
            using (SpeechDecoder decoder = Decoder(Codec.DVI_IMA_ADPCM_8K_TUG))
            {
                // This packet's output is discarded; only its effect on the predictor and step
                // index matters.
                decoder.Decode(new OffsetBuffer<byte>(Hex("77")));
                // Decoding the second byte alone gives the last two samples of the one-packet
                // decode of 778F, so the ADPCM state survived between calls.
                Assert.Equal(new short[] { 37, -19 }, Samples(decoder.Decode(new OffsetBuffer<byte>(Hex("8F")))));
            }
        }

        [Fact]
        public void G722DecodesItsEncodersOutput()
        {
            // 320 samples of a 440 Hz tone at 16 kHz: 20 ms.
            short[] tone = Enumerable.Range(0, 320).Select(i => (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 16000.0))).ToArray();
            // At 64000 bit/s and 16000 samples/s the codec uses 4 bits per sample, so 320 samples
            // fill 160 bytes.
            byte[] coded = new byte[160];
            new G722Codec().Encode(new G722CodecState(64000, G722Flags.None), coded, tone, tone.Length);
            using (SpeechDecoder decoder = Decoder(Codec.G722_ITU))
            {
                short[] decoded = Samples(decoder.Decode(new OffsetBuffer<byte>(coded)));
                // Decoding the 160 bytes restores all 320 samples. Comparison starts at sample
                // 100, past the filters' start-up, with a tolerance of 400 on amplitude 8000.
                Assert.Equal(320, decoded.Length);
                // The G.722 filters delay the signal by 22 samples.
                for (int i = 100; i < 320; i++)
                    Assert.InRange(decoded[i] - tone[i - 22], -400, 400);
            }
        }

        [Theory]
        [InlineData(Codec.AMR_3GPP, 64000)]
        [InlineData(Codec.AMR_WB_3GPP, 64000)]
        [InlineData(Codec.G729_ITU, 64000)]
        [InlineData(Codec.G726_32_8kHz_ITU, 64000)]
        [InlineData(Codec.G711_64_Wideband_ITU, 64000)]
        [InlineData(Codec.G722_ITU, 32000)]
        public void DecoderInitFailsForCodecsItCannotRun(Codec codec, int bitrate)
        {
            using (SpeechDecoder decoder = new SpeechDecoder())
            {
                decoder.SetCodec(codec);
                decoder.Bitrate = bitrate;
                // G.722 inits at the decoder's default bitrate in G722DecodesItsEncodersOutput but
                // not at 32000. The other codecs fail even at 64000.
                Assert.False(decoder.Init());
                // A decoder whose Init failed gives null from Decode.
                Assert.Null(decoder.Decode(new OffsetBuffer<byte>(new byte[8])));
            }
        }

        [Fact]
        public void DecoderRefusesASecondCodecAndInitWithoutOne()
        {
            using (SpeechDecoder decoder = new SpeechDecoder())
            {
                // Init without a codec throws rather than returning false.
                Assert.Throws<InvalidOperationException>(() => decoder.Init());
                decoder.SetCodec(Codec.PCMA);
                // A second SetCodec throws, even before Init.
                Assert.Throws<InvalidOperationException>(() => decoder.SetCodec(Codec.PCMU));
            }
        }

        [Fact]
        public void DecoderGivesNullForInputItCannotTake()
        {
            using (SpeechDecoder decoder = Decoder(Codec.PCMU, SpeechStreamType.RTP))
            {
                // 0x81 declares a CSRC, but the 11 bytes fall short even of the 12-byte fixed
                // header, so the packet is refused.
                Assert.Null(decoder.Decode(new OffsetBuffer<byte>(Hex("8100000100000000010203"))));
                OffsetBuffer<byte> packet = new OffsetBuffer<byte>(Hex("8000000100000000010203FFFF"));
                // 0x80 declares no CSRC, so the 12 header bytes leave one payload byte, FF, which
                // decodes to 0.
                Assert.Equal(new short[] { 0 }, Samples(decoder.Decode(packet)));
                decoder.MaximumInputDataLength = 12;
                // The same 13-byte packet now exceeds the 12-byte limit and is refused.
                Assert.Null(decoder.Decode(packet));
            }
        }

        [Fact]
        public void EncoderKeepsItsSettingsAndInitsForAMappedCodec()
        {
            using (SpeechEncoder encoder = new SpeechEncoder())
            {
                Assert.Throws<InvalidOperationException>(() => encoder.Init());
                // While CompatibilityMode is on, a 44100 Hz input rate is refused as soon as it is
                // set.
                Assert.Throws<NotSupportedException>(() => encoder.InputSampleRate = 44100);
                encoder.SetCodec(Codec.G722);
                encoder.InputSampleRate = 16000;
                encoder.InputBitsPerSample = 16;
                encoder.InputChannels = 1;
                encoder.MaximumInputDataLength = 640;
                encoder.OutputBitrate = 64000;
                encoder.PacketDuration = 20;
                encoder.PayloadType = 9;
                encoder.StreamType = SpeechStreamType.RAW;
                // G722 inits with 16 kHz mono 16-bit input at 64000 bit/s.
                Assert.True(encoder.Init());
                Assert.Equal(new[] { 16000, 16, 1, 640, 64000, 20, 9 },
                    new[] { encoder.InputSampleRate, encoder.InputBitsPerSample, encoder.InputChannels, encoder.MaximumInputDataLength, encoder.OutputBitrate, encoder.PacketDuration, encoder.PayloadType });
                Assert.Equal(SpeechStreamType.RAW, encoder.StreamType);
                encoder.CompatibilityMode = false;
                encoder.InputSampleRate = 44100;
                Assert.Equal(44100, encoder.InputSampleRate);
                // Unlike SpeechDecoder, the encoder accepts a second SetCodec. PCMA then fails
                // Init, as it does on the fresh encoder below.
                encoder.SetCodec(Codec.PCMA);
                Assert.False(encoder.Init());
            }
            using (SpeechEncoder encoder = new SpeechEncoder())
            {
                encoder.SetCodec(Codec.PCMA);
                Assert.False(encoder.Init());
            }
        }
    }
}
