// Stand-in for the native audio codec engines (AAC, MP3, Opus, Vorbis and WMA encoders; AC-3,
// DTS, MP3, Opus, Vorbis and WMA decoders), which are outside code that these machines lack.
// The wrappers only create and release them, so each is a plain native object with the calls
// the wrappers make.
namespace Encoder
{
    public struct AACEncoder
    {
        internal bool Constructed;
    }

    public unsafe struct MPEGAEncoder
    {
        private long state;

        public static MPEGAEncoder* New()
        {
            return Module1.@new<MPEGAEncoder>();
        }
    }

    public unsafe struct OpusEncoderImpl
    {
        private long state;

        public static OpusEncoderImpl* New()
        {
            return Module1.@new<OpusEncoderImpl>();
        }

        public void Dispose()
        {
            state = 0;
        }

        public static void Delete(OpusEncoderImpl* encoder)
        {
            Module1.delete(encoder);
        }
    }

    public unsafe struct VorbisEncoder
    {
        private long state;

        public static VorbisEncoder* New()
        {
            return Module1.@new<VorbisEncoder>();
        }

        public void Dispose()
        {
            state = 0;
        }

        public static void Delete(VorbisEncoder* encoder)
        {
            Module1.delete(encoder);
        }
    }

    public unsafe struct WMAEncoder
    {
        private long state;

        public static WMAEncoder* New()
        {
            return Module1.@new<WMAEncoder>();
        }
    }
}

namespace Decoder
{
    public struct AC3Decoder
    {
        internal bool Constructed;
    }

    public unsafe struct DTSDecoderImpl
    {
        private long state;

        public static DTSDecoderImpl* New()
        {
            return Module1.@new<DTSDecoderImpl>();
        }
    }

    public unsafe struct MPEGADecoder
    {
        private long state;

        public static MPEGADecoder* New()
        {
            return Module1.@new<MPEGADecoder>();
        }
    }

    public unsafe struct OpusDecoderImpl
    {
        private int pitch;

        public static OpusDecoderImpl* New()
        {
            return Module1.@new<OpusDecoderImpl>();
        }

        /// <summary>
        /// The pitch of the last decoded frame; 0 while nothing was decoded.
        /// </summary>
        public int GetPitch()
        {
            return pitch;
        }

        public void Dispose()
        {
            pitch = 0;
        }

        public static void Delete(OpusDecoderImpl* decoder)
        {
            Module1.delete(decoder);
        }
    }

    public unsafe struct VorbisDecoder
    {
        private long state;

        public static VorbisDecoder* New()
        {
            return Module1.@new<VorbisDecoder>();
        }

        public void Dispose()
        {
            state = 0;
        }

        public static void Delete(VorbisDecoder* decoder)
        {
            Module1.delete(decoder);
        }
    }

    public struct WMADecoder
    {
        internal int Version;
    }
}

internal partial class Module1
{
    /// <summary>
    /// Builds an AAC encoder in the block given.
    /// </summary>
    internal static unsafe Encoder.AACEncoder* eea(Encoder.AACEncoder* encoder)
    {
        encoder->Constructed = true;
        return encoder;
    }

    internal static unsafe void eeb(Encoder.AACEncoder* encoder)
    {
        encoder->Constructed = false;
    }

    internal static unsafe Decoder.AC3Decoder* eel(Decoder.AC3Decoder* decoder)
    {
        decoder->Constructed = true;
        return decoder;
    }

    /// <summary>
    /// Builds a WMA decoder, of the standard codec version 2, in the block given.
    /// </summary>
    internal static unsafe Decoder.WMADecoder* erc(Decoder.WMADecoder* decoder)
    {
        decoder->Version = 2;
        return decoder;
    }

    internal static unsafe void erh(Decoder.WMADecoder* decoder, int version)
    {
        decoder->Version = version;
    }
}
