/*
 * Native-side pieces of the video decoder wrappers. Each decoder's Transform casts its own native
 * decoder to the common IBaseVideoDecoder and hands it, with its codec, to the shared Transform.
 * The destructor routines free that native object and clear the pointer. The H.264 decoders reach
 * theirs through a small pimpl struct made by NativeModule; the H.265 decoder reads the decoder
 * address from the first 8 bytes of its pimpl. One native engine serves VP8 and VP9, and SetCodec
 * tells it which to decode.
 */
using System.Runtime.InteropServices;

namespace GarriTor.Decoder
{
    /// <summary>
    /// Holds the native software H.264 decoder.
    /// </summary>
    internal unsafe struct InternalH264
    {
        /// <summary>
        /// Set by NativeModule.CreateInternalH264 and freed by DestructorImpl before the struct
        /// that holds it.
        /// </summary>
        public global::Decoder.H264Decoder* Decoder;
    }

    /// <summary>
    /// Holds the native accelerated H.264 decoder.
    /// </summary>
    internal unsafe struct InternalH264ACC
    {
        /// <summary>
        /// Set by NativeModule.CreateInternalH264ACC and freed by DestructorImpl before this
        /// struct.
        /// </summary>
        public global::Decoder.H264Decoder2* Decoder;
    }

    /// <summary>
    /// Its 8 bytes hold the address of the native H.265 decoder.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct InternalH265Decoder
    {
    }

    internal class H264AccessUnitTool
    {
    }

    internal class H265AccessUnitTool
    {
        /// <summary>
        /// The context argument is ignored.
        /// </summary>
        public H265AccessUnitTool(object context)
        {
        }
    }

    internal class H265Transform
    {
    }

    /// <summary>
    /// Passes its input through: the decoder for codecs that have no decoder of their own.
    /// </summary>
    public class NullVideoDecoder : AVideoDecoderBase
    {
    }

    public unsafe partial class H263Decoder
    {
        public override CodecOperationStatus Transform(MediaBuffer<byte> inputBuffer)
        {
            // The codec passed along must match the native decoder being cast.
            return Transform((global::Decoder.IBaseVideoDecoder*)decoder, Codec.H263, inputBuffer);
        }

        private void DestructorImpl()
        {
            Module1.delete(decoder);
            decoder = null;
        }
    }

    internal unsafe partial class H264DecoderSoftware
    {
        public override CodecOperationStatus Transform(MediaBuffer<byte> inputBuffer)
        {
            // Dereferences pimpl, so it must not run after DestructorImpl has cleared it.
            return Transform((global::Decoder.IBaseVideoDecoder*)pimpl->Decoder, Codec.H264, inputBuffer);
        }

        private void DestructorImpl()
        {
            // The decoder pointer is read and freed before pimpl, because it cannot be read once
            // pimpl is gone. A cleared pimpl makes a second call do nothing.
            if (pimpl != null)
            {
                Module1.delete(pimpl->Decoder);
                Module1.delete(pimpl);
                pimpl = null;
            }
        }
    }

    internal unsafe partial class H264DecoderAccelerated
    {
        public override CodecOperationStatus Transform(MediaBuffer<byte> inputBuffer)
        {
            return Transform((global::Decoder.IBaseVideoDecoder*)pimpl->Decoder, Codec.H264, inputBuffer);
        }

        private void DestructorImpl()
        {
            if (pimpl != null)
            {
                Module1.delete(pimpl->Decoder);
                Module1.delete(pimpl);
                pimpl = null;
            }
        }
    }

    public partial class H265Decoder
    {
        public override unsafe CodecOperationStatus Transform(MediaBuffer<byte> inputBuffer)
        {
            // The first 8 bytes of pimpl hold the decoder's address, as the InternalH265Decoder
            // layout describes; pimpl must not be null.
            return Transform((global::Decoder.IBaseVideoDecoder*)(*(long*)pimpl), Codec.H265, inputBuffer);
        }

        /// <summary>
        /// The native decoder holds nothing beyond its own memory, which DeleteUnmanaged frees.
        /// </summary>
        private unsafe void DeleteDecoder(global::Decoder.H265Decoder* decoder)
        {
        }

        /// <summary>
        /// The decoder arrives as a raw address and is cast back to the native H.265 decoder before
        /// its WPP worker thread count is set.
        /// </summary>
        private unsafe void SetWPP(long decoder, int workerThreads)
        {
            ((global::Decoder.H265Decoder*)decoder)->WppWorkerThreads = workerThreads;
        }

        /// <summary>
        /// Hands the size bytes at unit to the native decoder unchanged.
        /// </summary>
        private unsafe void FeedParameterSet(long decoder, byte* unit, uint size)
        {
            ((global::Decoder.H265Decoder*)decoder)->FeedParameterSet(unit, size);
        }
    }

    public partial class MPEG4Decoder
    {
        public override unsafe CodecOperationStatus Transform(MediaBuffer<byte> inputBuffer)
        {
            return Transform((global::Decoder.IBaseVideoDecoder*)decoder, Codec.MPEG4Video, inputBuffer);
        }

        private unsafe void Deinit()
        {
            // decoder is cleared so that no freed address stays in the field.
            DeleteUnmanaged(decoder);
            decoder = null;
        }
    }

    public unsafe partial class VC1Decoder
    {
        public override CodecOperationStatus Transform(MediaBuffer<byte> inputBuffer)
        {
            return Transform((global::Decoder.IBaseVideoDecoder*)decoder, Codec.VC1, inputBuffer);
        }

        private void Deinit()
        {
            Module1.delete(decoder);
            decoder = null;
        }
    }

    internal enum VideoCodecType
    {
        VC_VP8,
        VC_VP9,
    }

    /// <summary>
    /// The native VP8 and VP9 decoder: one engine, told its codec by SetCodec.
    /// </summary>
    internal static unsafe class VP8DrawApi
    {
        public static global::Decoder.VP8Decoder* NewUnmanaged()
        {
            return Module1.@new<global::Decoder.VP8Decoder>();
        }

        public static void SetCodec(VideoCodecType type, global::Decoder.VP8Decoder* decoder)
        {
            // Any value other than VC_VP9 selects VP8.
            decoder->Codec = type == VideoCodecType.VC_VP9 ? Codec.VP9 : Codec.VP8;
        }

        public static void Destroy(global::Decoder.VP8Decoder* decoder)
        {
            *decoder = default(global::Decoder.VP8Decoder);
        }

        public static void delete(global::Decoder.VP8Decoder* decoder)
        {
            Module1.delete(decoder);
        }
    }
}
