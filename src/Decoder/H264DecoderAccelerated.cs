/*
 * Holds a native accelerated H.264 decoder built in the constructor and classifies buffers by the
 * type of the first H.264 NAL unit found near their start. It disposes the same way as the other
 * decoders: a failed constructor disposes itself, and m_isDisposed limits explicit cleanup to one
 * run.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using GarriTor.Encoder;

namespace GarriTor.Decoder
{
    internal unsafe partial class H264DecoderAccelerated : AVideoDecoderBase, System.IDisposable
    {
        public H264DecoderAccelerated()
        {
            bool constructed = false;
            try
            {
                DelegateInvocation.Invoke();
                // The decoder made by CreateH264Decoder2 goes straight into CreateInternalH264ACC,
                // and only the resulting wrapper pointer is kept in pimpl.
                pimpl = NativeModule.CreateInternalH264ACC(NativeModule.CreateH264Decoder2());
                preferYV12 = false;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                    Dispose();
            }
        }

        ~H264DecoderAccelerated()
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
          // Four bytes or fewer leave no room for a three-byte start code plus the header byte
          // read at curr + 3.
          if (inputBuffer.Buffer.Count <= 4)
            return VideoFrameType.Unknwon;

          int curr = 0;
          int last = inputBuffer.Buffer.Count - 4;

          while (curr < last && curr <= 20)
          {
  	        // A four-byte start code 00 00 00 01 matches one offset later than it begins; only
  	        // offsets 0 to 20 are tried, and the first match decides the result.
  	        if (inputBuffer.Buffer[curr] == 0x000 && inputBuffer.Buffer[curr + 1] == 0x0000 &&  inputBuffer.Buffer[curr + 2] == 0x0001)
            {
                // The low five bits are the NAL unit type: 0x65 gives 5 (IDR slice), 0x41 gives 1
                // (non-IDR slice), and 0x67 and 0x68 give 7 and 8 (sequence and picture parameter
                // sets). Any other type, such as 9 for an access unit delimiter, returns Unknwon
                // without scanning further.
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
      private H264AccessUnitTool auTool;

      [EditorBrowsable(EditorBrowsableState.Never)]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private System.Boolean preferYV12;

      private InternalH264ACC* pimpl;
    }

}
