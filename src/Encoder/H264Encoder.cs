/*
 * Fronts two H.264 encoders: Init checks that the configuration is the H.264 type and then creates
 * an accelerated or a software encoder according to its Mode. Transform, LastEncodedFrameType,
 * OutputQueue and GetDecoderConfigurationInfo forward to that inner encoder without a null check,
 * so Init must succeed first.
 */
using System;
using System.Text;
using GarriTor.Helpers;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace GarriTor.Encoder
{
    public class H264Encoder : GarriTor.AVideoEncoderBase, System.IDisposable
    {
        public H264Encoder()
        {
            m_isDisposed = false;
            this.encoder = null;
            this.Codec = GarriTor.Codec.H264;
        }

        ~H264Encoder()
        {
            Dispose(false);
        }

        private void DisposeImpl()
        {
            if (!m_isDisposed)
            {
                // The inner encoder exists only after Init, so it may still be null here.
                if (this.encoder != null)
                    this.encoder.Dispose();

                DestructorImpl();
                m_isDisposed = true;
            }
        }

        private void DestructorImpl()
        {
        
        }

        public sealed override void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeImpl();
            }
            else
            {
                // The finalizer path leaves the managed inner encoder alone and runs only the
                // empty DestructorImpl.
                this.DestructorImpl();
            }
        }

        public override VideoEncoderConfiguration Init(VideoEncoderConfiguration configuration)
        {
          // A configuration of another type comes back with InvalidConfiguration set, and no inner
          // encoder is created.
          if(!(configuration is H264VideoEncoderConfiguration))
          {
          configuration.InitializationStatus = CodecOperationStatus.InvalidConfiguration;
          return configuration;
          }

          H264VideoEncoderConfiguration h264Config = configuration as H264VideoEncoderConfiguration;

          if(h264Config.Mode == H264EncoderMode.Accelerated)
          encoder = new H264EncoderAccelerated();
          else if(h264Config.Mode == H264EncoderMode.Software)
          encoder = new H264EncoderSoftware();

          // The caller receives the inner encoder's Init result, including its
          // InitializationStatus.
          return encoder.Init(configuration);
        }

        public override GarriTor.CodecOperationStatus Transform(MediaBuffer<byte> inputBuffer)
        {
          return encoder.Transform(inputBuffer);
        }

        public virtual GarriTor.VideoFrameType LastEncodedFrameType
        {
          get
          {
                return encoder.LastEncodedFrameType;
          }
        }

    public override MediaBufferCollection<MediaBuffer<byte>> OutputQueue
    {
      get
      {
                return encoder.OutputQueue;
      }
    }
    
        public override MediaBuffer<byte> GetDecoderConfigurationInfo()
        {
      return encoder.GetDecoderConfigurationInfo();
        }

      /// <summary>
      /// Protected, so derived classes can reach the inner encoder directly.
      /// </summary>
      [EditorBrowsable(EditorBrowsableState.Never)]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      protected APVideoEncoderBase encoder;

      [EditorBrowsable(EditorBrowsableState.Never)]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private System.Boolean m_isDisposed;

      [EditorBrowsable(EditorBrowsableState.Never)]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private System.Boolean isInitialized;
    }

}
