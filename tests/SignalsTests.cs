/*
 * Exercises the signal-processing classes on synthetic 16-bit mono PCM. Sine builds tones, Bytes
 * copies them to bytes in machine byte order, a processor takes them in a MediaBuffer, and Samples
 * reads the result back. The first tests check defaults and Init results for the tone generators,
 * the DTMF detector, noise reduction, echo cancellation and the resampler. The rest measure
 * results numerically: the RMS level that automatic gain control reaches, and how closely
 * resampled output follows the same tone computed directly at the output rate.
 */
using System;
using GarriTor;
using GarriTor.Signals;
using GarriTor.Wave;
using Xunit;

namespace GarriTor.Tests
{
    public class SignalsTests
    {
        /// <summary>
        /// Sample i is amplitude·sin(2π·f·i/rate), rounded. The phase starts at 0, so an output can
        /// be compared with a freshly generated tone.
        /// </summary>
        private static short[] Sine(double frequency, int rate, double amplitude, int count)
        {
            short[] samples = new short[count];
            for (int i = 0; i < count; i++)
                samples[i] = (short)Math.Round(amplitude * Math.Sin(2 * Math.PI * frequency * i / rate));
            return samples;
        }

        private static byte[] Bytes(short[] samples)
        {
            byte[] bytes = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        private static short[] Samples(MediaBuffer<byte> buffer)
        {
            // An odd trailing byte is dropped by the halving.
            short[] samples = new short[buffer.Buffer.Count / 2];
            Buffer.BlockCopy(buffer.Buffer.ToArray(), 0, samples, 0, samples.Length * 2);
            return samples;
        }

        private static double Rms(short[] samples, int from, int to)
        {
            double sum = 0;
            for (int i = from; i < to; i++)
                sum += (double)samples[i] * samples[i];
            // Root mean square of samples from..to-1. For whole cycles of a sine it is
            // amplitude/√2; for example, 1000 gives about 707.
            return Math.Sqrt(sum / (to - from));
        }

        [Fact]
        public void ToneGeneratorsKeepTheirSettingsAndInitAtTheirRate()
        {
            var detector = new DTMFDetector();
            var generator = new DTMFGenerator();
            var tone = new ToneGenerator();
            Assert.Equal(8000, detector.SampleFrequency);
            detector.SampleFrequency = 16000;
            generator.SampleFrequency = 11025;
            tone.SampleFrequency = 44100;
            Assert.Equal(new[] { 16000, 11025, 44100 }, new[] { detector.SampleFrequency, generator.SampleFrequency, tone.SampleFrequency });
            // All three work on 16-bit mono, whatever sample rate was just set.
            Assert.Equal(new[] { 16, 16, 16 }, new[] { detector.BitsPerSample, generator.BitsPerSample, tone.BitsPerSample });
            Assert.Equal(new[] { 1, 1, 1 }, new[] { detector.Channels, generator.Channels, tone.Channels });
            Assert.True(detector.Init());
            Assert.True(generator.Init());
            Assert.True(tone.Init());
            // Each object is disposed twice to show that a second Dispose does not throw.
            foreach (IDisposable item in new IDisposable[] { detector, generator, tone })
            {
                item.Dispose();
                item.Dispose();
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(3000)]
        public void DtmfInitFailsBelowTheRateItsTonesNeed(int rate)
        {
            using (var detector = new DTMFDetector { SampleFrequency = rate })
            using (var generator = new DTMFGenerator { SampleFrequency = rate })
            {
                // The highest DTMF tone, 1633 Hz, lies above half of 3000 Hz, so neither DTMF
                // class inits at these rates. ToneGenerator only needs a positive rate.
                Assert.False(detector.Init());
                Assert.False(generator.Init());
            }
            using (var tone = new ToneGenerator { SampleFrequency = rate })
                Assert.Equal(rate > 0, tone.Init());
        }

        // Levels are dB below full scale (RMS against 32768), the gain limit in dB.
        [Theory]
        [InlineData(6, 6, 15, 1000, 3976)]     // quiet: raised by the whole 15 dB limit
        [InlineData(6, 20, 15, 1000, 3277)]    // quiet: raised to a lower target
        [InlineData(6, 6, 6, 1000, 1411)]      // quiet: a smaller limit
        [InlineData(6, 6, 15, 32000, 16423)]   // loud: brought down to the threshold
        [InlineData(1, 6, 15, 32000, 22627)]   // loud, under a higher threshold: left as it is
        public void GainControlMovesAToneTowardsTheTargetLevel(float threshold, float target, float gain, double amplitude, double expectedRms)
        {
            // 1600 samples at 8000 Hz is 0.2 s of tone. Amplitude 1000 gives RMS 707, 33 dB below
            // full scale. Reaching a 6 dB target (16423) would need 27 dB, so the 15 dB limit
            // gives 707·10^(15/20) = 3976. A 20 dB target is 3277, within reach of 15 dB. A 6 dB
            // limit gives 1411. Amplitude 32000 gives RMS 22627, 3.2 dB below full scale: that is
            // above a 6 dB threshold, so it is cut to 16423, but below a 1 dB threshold (29205),
            // so it is left alone.
            short[] input = Sine(1000, 8000, amplitude, 1600);
            using (var agc = new AutomaticGainControl())
            {
                // The defaults are threshold 6 dB, target 6 dB and gain limit 15 dB.
                Assert.Equal(new[] { 6F, 6F, 15F }, new[] { agc.ThresholdLevel, agc.TargetLevel, agc.GainLevel });
                agc.ThresholdLevel = threshold;
                agc.TargetLevel = target;
                agc.GainLevel = gain;
                MediaBuffer<byte> output = agc.Apply(new MediaBuffer<byte>(Bytes(input)));
                short[] samples = Samples(output);
                Assert.Equal(input.Length, samples.Length);
                // Only the last 400 samples are measured, after the gain has had 1200 samples to
                // settle, with a tolerance of ±2%.
                Assert.InRange(Rms(samples, 1200, 1600), expectedRms * 0.98, expectedRms * 1.02);
                // Every output sample stays within ±32766, including the loud tone.
                Assert.All(samples, s => Assert.InRange(s, -32766, 32766));
            }
        }

        [Fact]
        public void NoiseReductionKeepsItsSettings()
        {
            using (var reduction = new NoiseReduction())
            {
                // The defaults are 8000 Hz and Normal attenuation.
                Assert.Equal(8000, reduction.SampleRate);
                Assert.Equal(NoiseAttenuationLevel.Normal, reduction.AttenuationLevel);
                reduction.AttenuationLevel = NoiseAttenuationLevel.High;
                Assert.Equal(NoiseAttenuationLevel.High, reduction.AttenuationLevel);
                Assert.NotNull(reduction.Metric);
            }
        }

        [Fact]
        public void EchoCancellationCreatesAndResetsItsCanceller()
        {
            // Constructing and resetting without any configuration must not throw. The config is
            // checked only for keeping its values.
            new EchoCancellation().Reset();
            var config = new EchoCancellationConfig { FrameSize = 160, TailLength = 128, SampleRate = 8000 };
            Assert.Equal(new[] { 160, 128, 8000 }, new[] { config.FrameSize, config.TailLength, config.SampleRate });
        }

        [Theory]
        [InlineData(8000, 16000, 1600)]
        [InlineData(16000, 8000, 3200)]
        [InlineData(44100, 8000, 8820)]
        public void ResampleGivesTheToneAtTheOutputRate(int inputRate, int outputRate, int count)
        {
            using (var resampler = new Resampler())
            {
                resampler.Input.SampleRate = inputRate;
                resampler.Output.SampleRate = outputRate;
                Assert.True(resampler.Init());
                // count is always 0.2 s of input (1600 at 8000 Hz, 3200 at 16000, 8820 at 44100),
                // matching the 1.0 to 1.2 s span in the buffer times.
                var input = new MediaBuffer<byte>(Bytes(Sine(1000, inputRate, 10000, count)))
                {
                    StartTime = TimeSpan.FromSeconds(1), EndTime = TimeSpan.FromSeconds(1.2), IsKeyFrame = true,
                };
                MediaBuffer<byte> output = resampler.Resample(input);
                // Start time, end time and the key-frame flag pass through unchanged.
                Assert.Equal((input.StartTime, input.EndTime, true), (output.StartTime, output.EndTime, output.IsKeyFrame));
                short[] samples = Samples(output);
                // Output length scales by the rate ratio: 1600·16000/8000 = 3200, and
                // 8820·8000/44100 = 1600.
                Assert.Equal((long)count * outputRate / inputRate, samples.Length);
                short[] expected = Sine(1000, outputRate, 10000, samples.Length);
                // Only the middle half is compared, leaving out the edges of the block. A
                // difference of 20 on an amplitude of 10000 is 0.2%.
                for (int i = samples.Length / 4; i < samples.Length * 3 / 4; i++)
                    Assert.InRange(samples[i] - expected[i], -20, 20);
            }
        }

        [Theory]
        [InlineData(2, 16)]
        [InlineData(1, 8)]
        public void ResampleInitRejectsStereoAnd8Bit(int channels, int bits)
        {
            using (var resampler = new Resampler())
            {
                // Both rates are set, so only the channel count or the bit depth can make Init
                // throw.
                resampler.Input.SampleRate = resampler.Output.SampleRate = 8000;
                resampler.Input.Channels = channels;
                resampler.Output.BitsPerSample = bits;
                // Stereo input or 8-bit output makes Init throw NotSupportedException instead of
                // returning false.
                Assert.Throws<NotSupportedException>(() => resampler.Init());
            }
        }

        [Fact]
        public void ResampleWithoutARateFailsInitAndGivesNothing()
        {
            using (var resampler = new Resampler())
            {
                resampler.Output.SampleRate = 8000;
                // With the input rate never set, Init returns false instead of throwing, and
                // Resample then gives null for a 320-byte buffer.
                Assert.False(resampler.Init());
                Assert.Null(resampler.Resample(new MediaBuffer<byte>(new byte[320])));
            }
        }
    }
}
