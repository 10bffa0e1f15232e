using System;

namespace GarriTor
{
    /// <summary>
    /// Takes one input buffer at a time and leaves what it produced in OutputQueue.
    /// </summary>
    public interface ITransform
    {
        CodecOperationStatus Transform(MediaBuffer<byte> inputBuffer);

        MediaBufferCollection<MediaBuffer<byte>> OutputQueue { get; }
    }

    public interface IVideoDecoderBase : ITransform, IDisposable
    {
        VideoDecoderConfiguration Init(VideoDecoderConfiguration configuration);

        VideoFrameType Predict(MediaBuffer<byte> inputBuffer);

        void SetBufferProvider(LockableOffsetBufferProvider<OffsetBuffer<byte>> ringBuffer);
    }

    public interface IVideoEncoderBase : ITransform, IDisposable
    {
        Codec Codec { get; }

        VideoEncoderConfiguration Init(VideoEncoderConfiguration configuration);

        MediaBuffer<byte> GetDecoderConfigurationInfo();
    }

    public interface IAudioEncoderBase : IDisposable
    {
        Codec Codec { get; }

        MediaBuffer<byte> GetDecoderConfigurationInfo();
    }

    /// <summary>
    /// Base of the video decoders. Init keeps the configuration, whose picture size the decoded
    /// pictures take; Transform as such passes its input through to OutputQueue.
    /// </summary>
    public abstract class AVideoDecoderBase : IVideoDecoderBase
    {
        protected VideoDecoderConfiguration configuration;

        protected LockableOffsetBufferProvider<OffsetBuffer<byte>> ringBuffer;

        private readonly MediaBufferCollection<MediaBuffer<byte>> outputQueue = new MediaBufferCollection<MediaBuffer<byte>>();

        /// <summary>
        /// A configuration without a picture size fails with UnsupportedVideoSizeViolation.
        /// </summary>
        public virtual VideoDecoderConfiguration Init(VideoDecoderConfiguration configuration)
        {
            this.configuration = configuration;
            configuration.InitializationStatus = configuration.Width > 0 && configuration.Height > 0
                ? CodecOperationStatus.Ok
                : CodecOperationStatus.UnsupportedVideoSizeViolation;
            return configuration;
        }

        public virtual VideoFrameType Predict(MediaBuffer<byte> inputBuffer)
        {
            return VideoFrameType.Unknown;
        }

        public virtual CodecOperationStatus Transform(MediaBuffer<byte> inputBuffer)
        {
            outputQueue.Clear();
            outputQueue.Add(inputBuffer);
            return CodecOperationStatus.Ok;
        }

        /// <summary>
        /// Decodes one frame with the native decoder into a picture of the configured size.
        /// </summary>
        protected unsafe CodecOperationStatus Transform(global::Decoder.IBaseVideoDecoder* decoder, Codec codec, MediaBuffer<byte> inputBuffer)
        {
            PictureFormat format;
            byte[] picture = decoder->Decode(codec, inputBuffer.Buffer, configuration.Width, configuration.Height, out format);
            if (picture == null)
                return CodecOperationStatus.InvalidArgument;

            PictureMediaBuffer output = new PictureMediaBuffer(picture);
            output.CopyMetaDataFrom(inputBuffer);
            output.Width = configuration.Width;
            output.Height = configuration.Height;
            output.Format = format;
            output.Stride = format == PictureFormat.Rgb24 ? configuration.Width * 3 : configuration.Width;
            outputQueue.Clear();
            outputQueue.Add(output);
            return CodecOperationStatus.Ok;
        }

        public virtual MediaBufferCollection<MediaBuffer<byte>> OutputQueue
        {
            get { return outputQueue; }
        }

        public virtual void SetBufferProvider(LockableOffsetBufferProvider<OffsetBuffer<byte>> ringBuffer)
        {
            this.ringBuffer = ringBuffer;
        }

        public virtual void Dispose()
        {
            outputQueue.Clear();
        }

        protected static unsafe void* NewUnmanaged<T>() where T : unmanaged
        {
            return Module1.@new<T>();
        }

        protected static unsafe void DeleteUnmanaged(void* pointer)
        {
            Module1.delete(pointer);
        }
    }

    /// <summary>
    /// Base of the video encoders. Transform takes a picture (24-bit RGB, or 4:2:0 YUV such as
    /// NV12, of the configured size) and leaves the coded frame in OutputQueue with the picture's
    /// times and its key-frame flag.
    /// </summary>
    public abstract class AVideoEncoderBase : IVideoEncoderBase
    {
        protected bool disposed;

        private readonly MediaBufferCollection<MediaBuffer<byte>> outputQueue = new MediaBufferCollection<MediaBuffer<byte>>();

        public virtual Codec Codec { get; set; }

        public abstract VideoEncoderConfiguration Init(VideoEncoderConfiguration configuration);

        public abstract CodecOperationStatus Transform(MediaBuffer<byte> inputBuffer);

        public virtual MediaBufferCollection<MediaBuffer<byte>> OutputQueue
        {
            get { return outputQueue; }
        }

        public virtual MediaBuffer<byte> GetDecoderConfigurationInfo()
        {
            return null;
        }

        public virtual void Dispose()
        {
            outputQueue.Clear();
        }

        protected unsafe VideoEncoderConfiguration Init(global::Encoder.IBaseVideoEncoder* encoder, VideoEncoderConfiguration configuration)
        {
            configuration.InitializationStatus = Encoder.APVideoEncoderBaseHelper.ConvertStatusToManaged(
                encoder->Init(Codec, configuration.Width, configuration.Height, configuration.KeyFrameInterval));
            return configuration;
        }

        /// <summary>
        /// Encodes one picture with the native encoder; a picture that does not fit the
        /// configuration, or an encoder that was not initialised, gives InvalidArgument.
        /// </summary>
        protected unsafe CodecOperationStatus Transform(global::Encoder.IBaseVideoEncoder* encoder, MediaBuffer<byte> inputBuffer)
        {
            byte[] frame = encoder->Encode(inputBuffer.Buffer);
            if (frame == null)
                return CodecOperationStatus.InvalidArgument;

            MediaBuffer<byte> output = new MediaBuffer<byte>(frame).CopyMetaDataFrom(inputBuffer);
            output.IsKeyFrame = encoder->LastFrameIsKey;
            outputQueue.Clear();
            outputQueue.Add(output);
            return CodecOperationStatus.Ok;
        }

        /// <summary>
        /// The codec's set-up data (parameter sets or sequence header), or null if it has none.
        /// </summary>
        protected unsafe MediaBuffer<byte> GetDecoderConfigurationInfo(global::Encoder.IBaseVideoEncoder* encoder)
        {
            byte[] info = encoder->GetDecoderConfigurationInfo();
            return info == null ? null : new MediaBuffer<byte>(info);
        }

        protected static unsafe void* NewUnmanaged<T>() where T : unmanaged
        {
            return Module1.@new<T>();
        }

        protected static unsafe void DeleteUnmanaged(void* pointer)
        {
            Module1.delete(pointer);
        }
    }

    public abstract class AAudioEncoderBase : IAudioEncoderBase
    {
        public virtual Codec Codec { get; set; }

        public virtual MediaBuffer<byte> GetDecoderConfigurationInfo()
        {
            return null;
        }

        public abstract void Dispose();
    }

    public abstract class AAudioDecoderBase : IDisposable
    {
        public abstract void Dispose();
    }
}
