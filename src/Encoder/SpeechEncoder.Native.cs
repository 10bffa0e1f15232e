using GarriTor;

namespace Encoder
{
    /// <summary>
    /// The native speech encoder: the codec chosen by SetCodec and the settings the wrapper keeps
    /// here. It starts at 8000 Hz, 16-bit mono input and 20 ms packets.
    /// </summary>
    public unsafe struct SpeechEncoder
    {
        public enum CodecTypes
        {
            None,
            ILBC13K3,
            ILBC15K2,
            G722,
            G726_16,
            G729A,
            G729A_Annex_B,
            G729D,
            G729D_Annex_B,
            G729E,
            G729E_Annex_B,
            GSM_EFR,
            OPUS_NB,
            OPUS_WB,
            OPUS_SWB,
            SPEEX,
        }

        private CodecTypes codec;
        public uint InputSampleRate;
        public uint InputBits;
        public uint InputChannels;
        public uint InputDataLength;
        public uint OutputBitrate;
        public uint PacketDuration;
        public uint PayloadType;
        public SpeechStreamType StreamType;

        public static SpeechEncoder* New()
        {
            SpeechEncoder* encoder = Module1.@new<SpeechEncoder>();
            encoder->InputSampleRate = 8000;
            encoder->InputBits = 16;
            encoder->InputChannels = 1;
            encoder->PacketDuration = 20;
            return encoder;
        }

        public void SetCodec(CodecTypes codecType)
        {
            codec = codecType;
        }

        /// <summary>
        /// Succeeds for a chosen codec with 16-bit input of at least one channel at a set rate.
        /// </summary>
        public bool Init()
        {
            return codec != CodecTypes.None && InputSampleRate != 0 && InputBits == 16 && InputChannels != 0;
        }

        /// <summary>
        /// The encoder holds nothing beyond its own memory, which the wrapper frees.
        /// </summary>
        public void Deinit()
        {
        }

        public void Dispose()
        {
            codec = CodecTypes.None;
        }
    }
}
