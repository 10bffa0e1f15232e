/*
 * Wraps a native decoder instance set to VP9, created through the same VP8DrawApi calls and native
 * type as the VP8 wrapper. Construction allocates the native object and selects the codec.
 * Transform hands the object to the base class's decoding routine, and Init marks the
 * configuration successful. Dispose() routes through Dispose(true), which destroys the native
 * object once and then runs the base disposal.
 */
using System;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using GarriTor;
using System.Diagnostics;

namespace GarriTor.Decoder
{
    public class VP9Decoder : AVideoDecoderBase
    {
        public unsafe VP9Decoder()
        {
            // A failure in any step leaves constructed false, so finally calls Dispose() to free
            // any native decoder already allocated before the exception continues upward.
            bool constructed = false;
            try
            {
                this.decoder = VP8DrawApi.NewUnmanaged();
                // Selects VP9 on the native instance; Transform passes this back to the base class
                // as decoder->Codec.
                VP8DrawApi.SetCodec(VideoCodecType.VC_VP9, this.decoder);
                DelegateInvocation.Invoke();
                m_isDisposed = false;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Dispose();
                }
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private unsafe global::Decoder.VP8Decoder* decoder = null;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int width_ = -1;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private int height_ = -1;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private double framerate_ = -1.0;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool m_isDisposed = false;

        private void Cleanup()
        {
            // The flag makes a repeated Dispose(true) skip DestroyDecoder.
            if (!m_isDisposed)
            {
                this.DestroyDecoder();
                m_isDisposed = true;
            }

        }

        private unsafe void DestroyDecoder()
        {
            // The native destroy call precedes delete. Clearing the field afterward makes a second
            // call a no-op.
            var apiInstance = this.decoder;
            if (apiInstance != null)
            {
                VP8DrawApi.Destroy(apiInstance);
                VP8DrawApi.delete(apiInstance);

            }

            this.decoder = null;
        }

        /// <summary>
        /// Decodes one frame with the native decoder into a picture of the configured size.
        /// </summary>
        public override unsafe CodecOperationStatus Transform(MediaBuffer<byte> inputBuffer)
        {
            // Hands the native decoder, cast to its base interface, and its codec to the shared
            // base implementation.
            return Transform((global::Decoder.IBaseVideoDecoder*)this.decoder, this.decoder->Codec, inputBuffer);
        }

        public override VideoDecoderConfiguration Init(VideoDecoderConfiguration configuration)
        {
            base.Init(configuration);
            // Success is set without further checks after base.Init returns, and the same object
            // is returned.
            configuration.InitializationStatus = CodecOperationStatus.OPERATION_SUCCESSFUL;

            return configuration;
        }

        [HandleProcessCorruptedStateExceptions] protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // With disposing false (finalizer path), only the native decoder is freed. With true,
            // Cleanup runs under its guard and base.Dispose follows in finally, even if Cleanup
            // throws.
            if (!disposing)
            {
                this.DestroyDecoder();
            }
            else
            {
                try
                {
                    this.Cleanup();
                }
                finally
                {
                    base.Dispose();
                }
            }
        }
        public override sealed void Dispose()
        {
	        this.Dispose(true);
	        GC.SuppressFinalize(this);
        }
    }
}
