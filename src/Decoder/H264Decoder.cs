/*
 * Fronts two H.264 decoders: Init picks a hardware-accelerated or a software one, and Transform,
 * Predict and OutputQueue forward to whichever was picked. The inherited ringBuffer is handed to
 * the inner decoder when it is created and again on every SetBufferProvider call, so both use the
 * same provider. Transform and Predict dereference the inner decoder without a null check, so Init
 * must run first.
 */
using System;
using System.Text;
using GarriTor.Helpers;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace GarriTor.Decoder
{
    public class H264Decoder : GarriTor.AVideoDecoderBase, System.IDisposable
    {
        public H264Decoder()
        {
            decoder = null;
            log = new LogFactory<H264Decoder>();
        }

        ~H264Decoder()
        {
            // The finalizer path leaves the managed inner decoder alone, since that object has its
            // own finalizer, and runs only the empty DestructorImpl.
            Dispose(false);
        }

        private void DisposeImpl()
        {
            if (!m_isDisposed)
            {
                if(decoder != null)
                    decoder.Dispose();

                // Cleared so OutputQueue falls back to an empty collection after disposal.
                decoder = null;

                DestructorImpl();
                m_isDisposed = true;
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeImpl();
                }
                finally
                {
                    base.Dispose();
                }
            }
            else
            {
                DestructorImpl();
            }
        }

        private void DestructorImpl()
        {
        }

        public sealed override void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        public override VideoDecoderConfiguration Init(VideoDecoderConfiguration configuration)
        {
            base.Init(configuration);
            // A repeated Init disposes the earlier inner decoder before a new one replaces it.
            if (decoder != null)
                decoder.Dispose();

            // Acceleration is chosen only when the configuration is the H.264 type with
            // HardwareAccelerated set and the system is a non-server Windows 8 or later; every
            // other case, including a plain VideoDecoderConfiguration, gets the software decoder.
            if (configuration is H264VideoDecoderConfiguration &&
                (configuration as H264VideoDecoderConfiguration).HardwareAccelerated &&
                WindowsVersion.IsGreaterOrEqual(WindowsVersionType.Windows8) &&
                !WindowsVersion.IsServer)
            {
                log.Debug("Creating accelerated decoder instance.");
                H264DecoderAccelerated deci = new H264DecoderAccelerated();
                decoder = deci;
                deci.SetBufferProvider(ringBuffer);
            }
            else
            {
                log.Debug("Creating decoder instance.");
                H264DecoderSoftware dec = new H264DecoderSoftware();
                decoder = dec;
                dec.SetBufferProvider(ringBuffer);
            }

            // The caller gets the inner decoder's configuration, including its
            // InitializationStatus.
            VideoDecoderConfiguration config = decoder.Init(configuration);
            log.Debug(String.Format("initialization result {0}", config.InitializationStatus));

            return config;
        }

        public override GarriTor.CodecOperationStatus Transform(MediaBuffer<byte> inputBuffer)
        {
      GarriTor.CodecOperationStatus result = decoder.Transform(inputBuffer);
      if(result != CodecOperationStatus.Ok)
        log.Debug(String.Format("Transform time {0} returned {1}.", inputBuffer.StartTime, result));

      return result;
    }

    public override VideoFrameType Predict(MediaBuffer<byte> inputBuffer)
    {
      return this.decoder.Predict(inputBuffer);
    }

    public override MediaBufferCollection<MediaBuffer<byte>> OutputQueue
        {
      get
      {
                // Before Init or after Dispose there is no inner decoder, so a new empty
                // collection is returned each time instead of null.
                if (this.decoder == null)
                    return new MediaBufferCollection<MediaBuffer<byte>>();
                else
        return this.decoder.OutputQueue;
      }
        }

    public override void SetBufferProvider(LockableOffsetBufferProvider<OffsetBuffer<byte>> ringBuffer)
    {
               base.SetBufferProvider(ringBuffer);
                
                // Read once into a local so the null check and the call use the same reference.
                IVideoDecoderBase dec = decoder;
                if (dec != null)
                {
                    dec.SetBufferProvider(ringBuffer);
                }
    }

      [EditorBrowsable(EditorBrowsableState.Never)]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private IVideoDecoderBase decoder;

      [EditorBrowsable(EditorBrowsableState.Never)]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private System.Boolean m_isDisposed;

      [EditorBrowsable(EditorBrowsableState.Never)]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private LogFactory<H264Decoder> log;
    }
}
