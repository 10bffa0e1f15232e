/*
 * Wraps a native H.263 encoder that is created in the constructor with its frame type set to
 * Inter, and passes every Transform call to the base class along with the native encoder pointer.
 * Disposal always ends in the base class's Dispose with the same disposing flag, which runs even
 * if DestructorImpl throws.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

using Encoder;
using GarriTor;

namespace GarriTor.Encoder
{
    public unsafe partial class H263Encoder : APVideoEncoderBase
    {
        public H263Encoder()
        {
            m_isDisposed = false;
            bool constructed = false;
            try
            {
                this.encoder = NativeModule.CreateH263Encoder();
                this.encoder->SetFrameType(global::Encoder.H263Encoder.FrameTypes.Inter);
                DelegateInvocation.Invoke();
                this.Codec = GarriTor.Codec.H263;
                constructed = true;
            }
            finally
            {
                // If any step throws, the base part is disposed before the exception propagates.
                if (!constructed)
                    base.Dispose(true);
            }
        }

      private void DisposeImpl()
      {
          if (!m_isDisposed)
          {
              DestructorImpl();
              m_isDisposed = true;
          }
      }

    [HandleProcessCorruptedStateExceptions]
      protected override void Dispose(bool disposing)
      {
          if (disposing)
          {
              try
              {
                  DisposeImpl();
              }
              finally
              {
                  base.Dispose(true);
              }
          }
          else
          {
              try
              {
                  DestructorImpl();
              }
              finally
              {
                  base.Dispose(false);
              }
          }
      }

        public override GarriTor.CodecOperationStatus Transform(GarriTor.MediaBuffer<byte> inputBuffer)
        {
            // The base Transform takes the native encoder as an IBaseVideoEncoder pointer, so the
            // H.263 encoder pointer is cast to that type.
            return base.Transform((global::Encoder.IBaseVideoEncoder*)this.encoder, inputBuffer);
        }

        public override MediaBuffer<byte> GetDecoderConfigurationInfo()
        {
            // Always null for this encoder, so callers must handle a null result.
            return null;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private global::Encoder.H263Encoder* encoder;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private System.Boolean m_isDisposed;
    }

}
