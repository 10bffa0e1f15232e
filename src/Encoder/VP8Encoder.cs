/*
 * Wraps a native VP8 encoder for the managed video encoder base class. The constructor allocates
 * the native object and sets the base codec to VP8. Transform hands the native object to the base
 * encoding routine. Disposal tears down the native encoder, once through Cleanup on the managed
 * path and directly on the finalizer path, and then always runs the base disposal with the same
 * flag.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;

namespace GarriTor.Encoder
{
    public partial class VP8Encoder : APVideoEncoderBase
    {
        public unsafe VP8Encoder()
        {
            // If a step throws, constructed stays false and finally runs the base class's
            // Dispose(true) before the exception propagates.
            bool constructed = false;
            try
            {
                this.encoder = VP8EncodeApi.NewUnmanaged();
                m_isDisposed = false;
                DelegateInvocation.Invoke();
                base.Codec = Codec.CODEC_VP8;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    base.Dispose(true);
                }
            }
        }
        private void Cleanup()
        {
            // The flag limits DestroyEncoder to one run on the managed disposal path.
            if (!m_isDisposed)
            {
                this.DestroyEncoder();
                m_isDisposed = true;
            }

        }

        public override unsafe CodecOperationStatus Transform(MediaBuffer<Byte> inputBuffer)
        {
            // The native encoder is passed as its base interface pointer.
            return base.Transform((global::Encoder.IBaseVideoEncoder*)encoder, inputBuffer);
        }

        public override MediaBuffer<Byte> GetDecoderConfigurationInfo()
        {
            // This encoder provides no decoder configuration data, so callers receive null.
            return null;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private unsafe global::Encoder.VP8Encoder* encoder;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool m_isDisposed;

        [HandleProcessCorruptedStateExceptions] protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (!disposing)
            {
                try
                {
                    this.DestroyEncoder();
                }
                finally
                {
                    // The base disposal runs in finally, so it happens even if DestroyEncoder
                    // throws.
                    base.Dispose(false);
                }
            }
            else
            {
                try
                {
                    this.Cleanup();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
        }
    }
}
