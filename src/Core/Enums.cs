namespace GarriTor
{
    /// <summary>
    /// Media formats. Some codecs are known under several names (the decoder factory, the encoder
    /// factory and the encoders each use their own); those names share one value, so an encoder's
    /// Codec picks its decoder.
    /// </summary>
    public enum Codec
    {
        NONE = 0,

        // Video
        H263,
        CODEC_H263 = H263,
        H264,
        CODEC_H264 = H264,
        AVC = H264,
        H265,
        CODEC_H265 = H265,
        MPEG4Video,
        CODEC_MPEG4 = MPEG4Video,
        MPEG4 = MPEG4Video,
        VP8,
        CODEC_VP8 = VP8,
        VP9,
        CODEC_VP9 = VP9,
        MPEG1Video,
        MPEG2Video,
        CODEC_MPEG1,
        CODEC_MPEG2,
        VC1,
        WindowsMediaVideo9,
        CODEC_WMV1,
        CODEC_WMV2,
        CODEC_WMV3,
        LEAD,
        Theora,
        MPEG2TS,
        MPEG2PS,
        Dirac,
        MJPEG2000,
        RTP,
        SnapShot,
        PNG,
        JPEG,
        GIF,
        TIFF,
        BMP,
        BMPRAW,
        PICTURE,
        ANIMATION,
        VIDEO,
        MPEG,
        PROPRIETARY,
        SUBTITLE,

        // Audio
        AAC,
        MP3,
        MP3WAY,
        Opus,
        Vorbis,
        WMA,
        WMA_Pro,
        WMA_V9,
        PCM,
        PCM1A,
        PCM_Float,
        MIDI,
        TONES,
        DTMF,

        // Speech
        PCMA,
        PCMU,
        G722,
        G722_ITU,
        G726_16,
        G726_32_8kHz_ITU,
        G726_32_8kHz_ITU_RTP,
        G726_32_16kHz_ITU,
        G729_ITU,
        G729_A_ITU,
        G729A,
        G729A_Annex_B,
        G729D,
        G729D_Annex_B,
        G729E,
        G729E_Annex_B,
        G711_64_Wideband_ITU,
        AMR_3GPP,
        AMR_WB_3GPP,
        AMRNB,
        DVI_IMA_ADPCM_ITU,
        DVI_IMA_ADPCM_EXT_IITU,
        DVI_IMA_ADPCM_8K_TUG,
        GSM_EFR,
        ILBC13K3,
        ILBC15K2,
        OPUS_NB,
        OPUS_WB,
        OPUS_SWB,
        SPEEX,
    }

    /// <summary>
    /// Result of a codec call. Ok, OK and OPERATION_SUCCESSFUL are one value.
    /// </summary>
    public enum CodecOperationStatus
    {
        Ok = 0,
        OK = Ok,
        OPERATION_SUCCESSFUL = Ok,
        FatalError,
        NotEnoughMemory,
        InvalidAnalyzeMacroblock,
        InvalidMotionVector,
        InvalidArgument,
        OutOfRangeArgumentViolation,
        SameReferenceViolation,
        UnsupportedVideoSizeViolation,
        InvalidConfiguration,
        UnknownError,
    }

    /// <summary>
    /// Type of a coded picture. Unknwon is Unknown under its older spelling.
    /// </summary>
    public enum VideoFrameType
    {
        Unknown = 0,
        Unknwon = Unknown,
        I,
        P,
        B,
        S,
        PictureIntraCoded,
        PictureNonIntraCoded,
        CodingLayerInit,
    }

    public enum StreamSources
    {
        Unknown = 0,
        ElementaryStream,
    }

    public enum Encapsulation
    {
        Unknown = 0,
        Annex_B,
    }

    public enum DecoderSpecificDataOutputType
    {
        AnnexB,
    }

    public enum H264EncoderMode
    {
        Software,
        Accelerated,
    }

    public enum PictureFormat
    {
        Unknown = 0,
        Rgb24,
        Nv12,
    }

    /// <summary>
    /// Framing of speech data: RTP packets (a 12-byte header, then the payload) or raw payload.
    /// </summary>
    public enum SpeechStreamType
    {
        RAW,
        RTP,
    }
}
