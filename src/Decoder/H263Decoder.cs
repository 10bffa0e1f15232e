/*
 * Wraps a native H.263 decoder created in the constructor and adds a quick scan that guesses a
 * buffer's frame type from its first bytes without decoding it. Construction failure, explicit
 * Dispose and the finalizer all lead into Dispose(bool), and the m_isDisposed flag limits the
 * explicit path's cleanup to one run.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using GarriTor;

namespace GarriTor.Decoder
{
    public unsafe partial class H263Decoder : AVideoDecoderBase, System.IDisposable
    {
        public H263Decoder()
        {
            m_isDisposed = false;
            // Stays false if creating the native decoder or the invocation step throws, so the
            // finally block disposes the partly built object and the exception still propagates.
            bool constructed = false;
            try
            {
                decoder = NativeModule.CreateH263Decoder();
                DelegateInvocation.Invoke();
                constructed = true;
            }
            finally
            {
                if (!constructed)
                    Dispose();
            }
        }

        ~H263Decoder()
        {
            Dispose(false);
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

        public sealed override void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        public override GarriTor.VideoFrameType Predict(MediaBuffer<byte> inputBuffer)
        {
          int curr = 0;
          // Only start offsets 0 through 20 are tried, and last stops four bytes short of the end
          // so the read at curr + 4 stays in range; a buffer under five bytes makes last zero or
          // negative and falls through to Unknwon.
          int last = inputBuffer.Buffer.Count - 4;

          while (curr < last && curr <= 20)
          {
  	        // Needs two zero bytes and then a byte with its top bit set; bit 0x02 of the byte two
  	        // further on decides, e.g. 00 00 80 xx 00 gives PictureIntraCoded and 00 00 80 xx 02
  	        // gives PictureNonIntraCoded.
  	        if (inputBuffer.Buffer[curr] == 0 &&
                inputBuffer.Buffer[curr + 1] == 0 &&
                (inputBuffer.Buffer[curr + 2] & 0x80) == 0x0080)
            {
              switch (inputBuffer.Buffer[curr + 4] & 0x02)
              {
              case 0x000:
                  return VideoFrameType.PictureIntraCoded;
              case 0x002:
                  return VideoFrameType.PictureNonIntraCoded;
              default:
                  return VideoFrameType.Unknwon;
              }
            }

            ++curr;
          }

          return VideoFrameType.Unknwon;
        }

      [EditorBrowsable(EditorBrowsableState.Never)]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private global::Decoder.H263Decoder* decoder;

      [EditorBrowsable(EditorBrowsableState.Never)]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private System.Boolean m_isDisposed;
    }

}
