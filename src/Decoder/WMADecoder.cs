/*
 * Owns one native decoder object in a 120-byte block, built by Module1.erc in the constructor and
 * released by faq (in AudioDecoders.Native.cs). Dispose(true) releases through Destroy, whose flag
 * runs faq at most once. Dispose(false) calls faq directly, and faq's null check then prevents a
 * second free. SetCodecVersion passes a version number to the native object, so decoder must still
 * be set when it is called.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace GarriTor.Decoder
{
    public partial class WMADecoder : AAudioDecoderBase, IDisposable
    {
        /// <summary>
        /// Null when the allocation returned null, and again after faq.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private unsafe global::Decoder.WMADecoder* decoder;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private AudioDecoderConfiguration configuration;

        /// <summary>
        /// Only Destroy sets this; the Dispose(false) path leaves it false.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool m_isDisposed;

        /// <summary>
        /// Same ownership pattern as AACEncoder, with a 120-byte native block.
        /// </summary>
        public unsafe WMADecoder()
        {
            m_isDisposed = false;
            global::Decoder.WMADecoder* ptr = (global::Decoder.WMADecoder*)Module1.@new(120uL);
            // If erc throws, constructed stays false and the finally frees the raw 120-byte block
            // before the exception propagates.
            bool constructed = false;
            global::Decoder.WMADecoder* value;
            try
            {
                // A null allocation skips erc and leaves decoder null.
                if (ptr != null)
                {
                    value = Module1.erc(ptr);
                }
                else
                {
                    value = null;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Module1.delete(ptr, 120uL);
                }
            }
            // Assigned only after construction succeeded; from here on faq alone frees the block.
            decoder = value;
            DelegateInvocation.Invoke();
        }

        private void Destroy()
        {
            if (!m_isDisposed)
            {
                faq();
                m_isDisposed = true;
            }
        }

        /// <summary>
        /// Forwards the version to erh on the native decoder.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        internal unsafe void SetCodecVersion(int version)
        {
            // decoder must be non-null: not after Dispose, and not when the allocation failed.
            Module1.erh(decoder, version);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // With disposing true, the release goes through the once-only flag; otherwise faq runs
            // directly.
            if (disposing)
            {
                Destroy();
                return;
            }
            faq();
        }

        public sealed override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
