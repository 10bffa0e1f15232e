namespace Signals
{
    /// <summary>
    /// The native tone generator behind DTMFDetector, DTMFGenerator and ToneGenerator: it keeps
    /// its kind, sample rate and sample size (16-bit mono). It fits the 64-byte block the DTMF
    /// wrappers allocate.
    /// </summary>
    public unsafe struct ToneGenerator
    {
        public enum GeneratorTypes
        {
            /// <summary>A plain tone generator, as New() makes it.</summary>
            Tone,
            DTMF,
        }

        /// <summary>The highest DTMF frequency (Hz); a DTMF rate must carry it.</summary>
        private const uint HighestDtmfTone = 1633;

        private GeneratorTypes type;
        private uint sampleFrequency;
        private uint bitsPerSample;

        public static ToneGenerator* New()
        {
            ToneGenerator* generator = Module1.@new<ToneGenerator>();
            return generator->Construct();
        }

        /// <summary>
        /// Sets the defaults on a zeroed block: a plain generator of 16-bit samples at 8000 Hz.
        /// </summary>
        public ToneGenerator* Construct()
        {
            type = GeneratorTypes.Tone;
            sampleFrequency = 8000;
            bitsPerSample = 16;
            fixed (ToneGenerator* self = &this)
                return self;
        }

        public void GeneratorType(GeneratorTypes value)
        {
            type = value;
        }

        public uint SampleFrequency()
        {
            return sampleFrequency;
        }

        public void SampleFrequency(uint value)
        {
            sampleFrequency = value;
        }

        public uint BitsPerSample()
        {
            return bitsPerSample;
        }

        /// <summary>
        /// True when the generator can work at its rate: above twice the highest DTMF tone for
        /// DTMF, above zero for a plain tone.
        /// </summary>
        public bool Init()
        {
            if (type == GeneratorTypes.DTMF)
                return sampleFrequency > 2 * HighestDtmfTone;
            return sampleFrequency > 0;
        }

        /// <summary>
        /// Clears the settings; the caller frees the block.
        /// </summary>
        public void Destructor()
        {
            type = GeneratorTypes.Tone;
            sampleFrequency = 0;
            bitsPerSample = 0;
        }

        public void Dispose()
        {
            Destructor();
        }
    }
}
