using System;

namespace GarriTor.Wave
{
    /// <summary>
    /// How strongly NoiseReduction attenuates noise.
    /// </summary>
    public enum NoiseAttenuationLevel
    {
        None,
        Low,
        MediumLow,
        Normal,
        High,
        Automatic,
    }

    /// <summary>
    /// The 16-byte holder of EchoCancellation's native canceller.
    /// </summary>
    internal unsafe struct InternalEC
    {
        public global::Signals.EchoCanceller* EchoCanceller;
    }

    public unsafe partial class Resampler
    {
        /// <summary>
        /// The 16-bit samples of the buffer at the output rate, or null before a successful Init.
        /// The count goes by the rates in hundreds of Hz that Init keeps; an odd last byte is
        /// left out.
        /// </summary>
        public OffsetBuffer<byte> Resample(OffsetBuffer<byte> buffer)
        {
            if (!isInitialized)
                return null;
            int samples = buffer.Count / 2;
            int count = (int)((long)samples * upSample / downSample);
            byte[] output = new byte[count * 2];
            short* input = (short*)buffer.Pin().ToPointer();
            fixed (byte* result = output)
                resampler->Resample(input, samples, (short*)result, count);
            buffer.Unpin();
            return new OffsetBuffer<byte>(output);
        }
    }
}

namespace GarriTor.Decoder
{
    /// <summary>
    /// The native resampler behind GarriTor.Wave.Resampler (24 bytes): sample size, channels and
    /// rate of input and output. It converts 16-bit mono samples by band-limited (windowed sinc)
    /// interpolation, low-passed at the lower rate's Nyquist frequency when it lowers the rate.
    /// </summary>
    public unsafe struct BaseResampler
    {
        /// <summary>Zero crossings of the sinc on each side of an output sample.</summary>
        private const int Crossings = 12;

        private int inputBits, inputChannels, inputRate;
        private int outputBits, outputChannels, outputRate;

        public BaseResampler* Construct()
        {
            Destructor();
            fixed (BaseResampler* self = &this)
                return self;
        }

        public void Destructor()
        {
            inputBits = inputChannels = inputRate = 0;
            outputBits = outputChannels = outputRate = 0;
        }

        public void SetInformation(int bitsPerSample, int channels, int sampleRate)
        {
            inputBits = bitsPerSample;
            inputChannels = channels;
            inputRate = sampleRate;
        }

        public void SetOutputInformation(int bitsPerSample, int channels, int sampleRate)
        {
            outputBits = bitsPerSample;
            outputChannels = channels;
            outputRate = sampleRate;
        }

        /// <summary>
        /// True for 16-bit mono on both sides at rates above zero.
        /// </summary>
        public bool Init()
        {
            return inputBits == 16 && outputBits == 16 && inputChannels == 1 && outputChannels == 1
                && inputRate > 0 && outputRate > 0;
        }

        /// <summary>
        /// Writes count output samples; output sample j lies at input position j * inputRate /
        /// outputRate. Input outside the buffer counts as silence.
        /// </summary>
        public void Resample(short* input, int samples, short* output, int count)
        {
            double step = (double)inputRate / outputRate;
            double cutoff = Math.Min(1.0, 1.0 / step);
            double reach = Crossings / cutoff;
            for (int j = 0; j < count; j++)
            {
                double position = j * step;
                int first = Math.Max(0, (int)Math.Ceiling(position - reach));
                int last = Math.Min(samples - 1, (int)Math.Floor(position + reach));
                double sum = 0;
                for (int k = first; k <= last; k++)
                {
                    double x = position - k;
                    double window = 0.5 + 0.5 * Math.Cos(Math.PI * x / reach);
                    double t = Math.PI * cutoff * x;
                    sum += input[k] * cutoff * window * (t == 0 ? 1.0 : Math.Sin(t) / t);
                }
                output[j] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(sum)));
            }
        }
    }
}

namespace Signals
{
    /// <summary>
    /// The native echo canceller behind EchoCancellation (a 16-byte block): its frame size in
    /// samples and echo tail in milliseconds, as EchoCancellationConfig names them. Nothing feeds
    /// it samples yet, so it has no adapted state; Reset puts it back as Init leaves it.
    /// </summary>
    public unsafe struct EchoCanceller
    {
        private int frameSize;
        private int tailLength;

        public EchoCanceller* Init()
        {
            Reset();
            fixed (EchoCanceller* self = &this)
                return self;
        }

        /// <summary>
        /// 10 ms frames at 8000 Hz and a 64 ms tail.
        /// </summary>
        public void Reset()
        {
            frameSize = 80;
            tailLength = 64;
        }
    }
}
