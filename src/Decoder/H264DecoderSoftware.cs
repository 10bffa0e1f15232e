/*
 * Holds a native software H.264 decoder, wrapped in an internal object at construction, and
 * classifies input by the NAL unit type after the first 00 00 01 start code within its first 21
 * offsets. Explicit Dispose runs the cleanup once and then disposes the base, while the finalizer
 * calls DestructorImpl directly.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime;

namespace GarriTor.Decoder
{
    internal unsafe partial class H264DecoderSoftware : AVideoDecoderBase, System.IDisposable
    {
        public H264DecoderSoftware()
        {
            m_isDisposed = false;
            bool constructed = false;
            try
            {
                this.pimpl = NativeModule.CreateInternalH264(NativeModule.CreateH264Decoder());
                DelegateInvocation.Invoke();
                constructed = true;
            }
            finally
            {
                // A throw from either native factory or the invocation step runs the disposal path
                // on the partly built object before the exception leaves the constructor.
                if (!constructed)
                    Dispose();
            }
        }

        ~H264DecoderSoftware()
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

        public override VideoFrameType Predict(MediaBuffer<byte> inputBuffer)
        {
          // Short buffers return Unknwon at once; for longer ones, last = Count - 4 keeps the read
          // at curr + 3 in range.
          if (inputBuffer.Buffer.Count <= 4)
            return VideoFrameType.Unknwon;

          int curr = 0;
          int last = inputBuffer.Buffer.Count - 4;

          while (curr < last && curr <= 20)
          {
  	        if (inputBuffer.Buffer[curr] == 0x000 && inputBuffer.Buffer[curr + 1] == 0x0000 &&  inputBuffer.Buffer[curr + 2] == 0x0001)
            {
                // Example: header byte 0x65 masks to 5 and gives PictureIntraCoded; 0x41 masks to
                // 1 and gives PictureNonIntraCoded; 0x67, 0x68 and 0x6D mask to 7, 8 and 13 and
                // give CodingLayerInit.
                sbyte t = (sbyte)(inputBuffer.Buffer[curr + 3] & 0x1F);

              switch (t)
              {
              case 1: return VideoFrameType.PictureNonIntraCoded;
              case 5: return VideoFrameType.PictureIntraCoded;
              case 7:
              case 8:
              case 13:
                  return VideoFrameType.CodingLayerInit;
              }
              System.Diagnostics.Debug.WriteLine(String.Format("Unknown {0}", t));
              return VideoFrameType.Unknwon;
            }

            ++curr;
          }

          return VideoFrameType.Unknwon;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private System.Boolean m_isDisposed;

        [EditorBrowsable(EditorBrowsableState.Never)]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private InternalH264* pimpl;
    }

}
