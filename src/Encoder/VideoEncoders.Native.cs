/*
 * Native-side pieces of the video encoder wrappers. Each encoder casts its native object to
 * IBaseVideoEncoder and passes it to the shared Init, Transform and GetDecoderConfigurationInfo.
 * Each reads the type of the last encoded frame straight from the native object. Each frees that
 * object in its own release routine and clears the pointer. The H.265 encoder keeps the encoder's
 * address in the first 8 bytes of impl and reaches the encoder through the Native property.
 */
namespace GarriTor.Encoder
{
    /// <summary>
    /// Its first 8 bytes hold the address of an 8-byte block of the encoder base.
    /// </summary>
    internal struct APVideoEncoderBasePimpl
    {
        /// <summary>
        /// The inner block's address, or zero when there is none; FreeNative frees it before this
        /// struct.
        /// </summary>
        private long block;
    }

    /// <summary>
    /// Its 8 bytes hold the address of the native H.265 encoder.
    /// </summary>
    internal struct InternalH265Encoder
    {
        /// <summary>
        /// Read by H265Encoder.Native as the address of the native encoder.
        /// </summary>
        private long encoder;
    }

    internal class H264FrameCreator
    {
    }

    internal static unsafe class VP8EncodeApi
    {
        /// <summary>
        /// The returned encoder is later freed with Module1.delete in VP8Encoder.DestroyEncoder.
        /// </summary>
        public static global::Encoder.VP8Encoder* NewUnmanaged()
        {
            return Module1.@new<global::Encoder.VP8Encoder>();
        }
    }

    public unsafe partial class H263Encoder
    {
        public override VideoEncoderConfiguration Init(VideoEncoderConfiguration configuration)
        {
            // The shared Init configures the native encoder and returns a configuration that
            // carries its status, such as the InitializationStatus that Program prints.
            return Init((global::Encoder.IBaseVideoEncoder*)encoder, configuration);
        }

        protected internal override VideoFrameType LastEncodedFrameType
        {
            // Reads LastFrameType from the encoder's Base part. Its value is current after each
            // encode, so read it after Transform.
            get { return encoder->Base.LastFrameType; }
        }

        private void DestructorImpl()
        {
            Module1.delete(encoder);
            encoder = null;
        }
    }

    internal partial class H264EncoderSoftware
    {
        public override unsafe VideoEncoderConfiguration Init(VideoEncoderConfiguration configuration)
        {
            return Init((global::Encoder.IBaseVideoEncoder*)encoder, configuration);
        }

        protected internal override unsafe VideoFrameType LastEncodedFrameType
        {
            get { return encoder->Base.LastFrameType; }
        }

        public override unsafe MediaBuffer<byte> GetDecoderConfigurationInfo()
        {
            // The shared method gets its data from the native encoder. For the decoder it returns
            // what the decoder needs before the first frame.
            return GetDecoderConfigurationInfo((global::Encoder.IBaseVideoEncoder*)encoder);
        }

        private unsafe void Deinit()
        {
            // DeleteUnmanaged frees the native encoder; clearing the field keeps the freed address
            // from being used again.
            DeleteUnmanaged(encoder);
            encoder = null;
        }
    }

    partial class H264EncoderAccelerated
    {
        public override unsafe VideoEncoderConfiguration Init(VideoEncoderConfiguration configuration)
        {
            return Init((global::Encoder.IBaseVideoEncoder*)encoder, configuration);
        }

        protected internal override unsafe VideoFrameType LastEncodedFrameType
        {
            get { return encoder->Base.LastFrameType; }
        }

        public override unsafe MediaBuffer<byte> GetDecoderConfigurationInfo()
        {
            return GetDecoderConfigurationInfo((global::Encoder.IBaseVideoEncoder*)encoder);
        }

        private unsafe void Deinit()
        {
            DeleteUnmanaged(encoder);
            encoder = null;
        }
    }

    public partial class H265Encoder
    {
        private unsafe global::Encoder.IBaseVideoEncoder* Native
        {
            // Dereferences impl, so it must not be used after Deinit has cleared impl.
            get { return (global::Encoder.IBaseVideoEncoder*)(*(long*)impl); }
        }

        public override unsafe VideoEncoderConfiguration Init(VideoEncoderConfiguration configuration)
        {
            return Init(Native, configuration);
        }

        protected internal override unsafe VideoFrameType LastEncodedFrameType
        {
            // The address already points at the IBaseVideoEncoder, so LastFrameType is read
            // without going through Base.
            get { return Native->LastFrameType; }
        }

        public override unsafe MediaBuffer<byte> GetDecoderConfigurationInfo()
        {
            return GetDecoderConfigurationInfo(Native);
        }

        /// <summary>
        /// The encoder arrives as a raw address, such as the one stored in impl, and is cast back
        /// for the shared Transform.
        /// </summary>
        private unsafe CodecOperationStatus Transform(long encoder, MediaBuffer<byte> inputBuffer)
        {
            return Transform((global::Encoder.IBaseVideoEncoder*)encoder, inputBuffer);
        }

        /// <summary>
        /// Frees the native encoder, then the block that held its address.
        /// </summary>
        private unsafe void Deinit()
        {
            // A cleared impl makes a repeat call do nothing.
            if (impl != null)
            {
                // Native reads the encoder's address out of impl, so the encoder is freed before
                // impl, not after.
                DeleteUnmanaged(Native);
                DeleteUnmanaged(impl);
                impl = null;
            }
        }
    }

    public partial class MPEG4Encoder
    {
        public override unsafe VideoEncoderConfiguration Init(VideoEncoderConfiguration configuration)
        {
            return Init((global::Encoder.IBaseVideoEncoder*)encoder, configuration);
        }

        protected internal override unsafe VideoFrameType LastEncodedFrameType
        {
            get { return encoder->Base.LastFrameType; }
        }

        public override unsafe MediaBuffer<byte> GetDecoderConfigurationInfo()
        {
            return GetDecoderConfigurationInfo((global::Encoder.IBaseVideoEncoder*)encoder);
        }

        private unsafe void Deinit()
        {
            DeleteUnmanaged(encoder);
            encoder = null;
        }
    }

    public unsafe partial class VC1Encoder
    {
        public override VideoEncoderConfiguration Init(VideoEncoderConfiguration configuration)
        {
            return Init((global::Encoder.IBaseVideoEncoder*)encoder, configuration);
        }

        protected internal override VideoFrameType LastEncodedFrameType
        {
            get { return encoder->Base.LastFrameType; }
        }

        public override MediaBuffer<byte> GetDecoderConfigurationInfo()
        {
            return GetDecoderConfigurationInfo((global::Encoder.IBaseVideoEncoder*)encoder);
        }

        private void Deinit()
        {
            Module1.delete(encoder);
            encoder = null;
        }
    }

    public partial class VP8Encoder
    {
        public override unsafe VideoEncoderConfiguration Init(VideoEncoderConfiguration configuration)
        {
            return Init((global::Encoder.IBaseVideoEncoder*)encoder, configuration);
        }

        protected internal override unsafe VideoFrameType LastEncodedFrameType
        {
            // Valid only while encoder is set, that is, before DestroyEncoder.
            get { return encoder->Base.LastFrameType; }
        }

        private unsafe void DestroyEncoder()
        {
            Module1.delete(encoder);
            encoder = null;
        }
    }
}
