/*
 * Wraps a 40-byte native AAC encoder held in zeroed native memory, set up in the constructor and
 * released through Dispose. Dispose() calls Dispose(true), which goes through Destroy so the
 * native block is freed only once and the object is marked disposed. Dispose(false) frees the
 * block directly, without setting the flag.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace GarriTor.Encoder
{
    public class AACEncoder : AAudioEncoderBase, IDisposable
    {
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private unsafe global::Encoder.AACEncoder* encoder;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool m_isDisposed;

        public unsafe AACEncoder()
        {
            m_isDisposed = false;
            // The same 40-byte size is passed to delete on both the failure path and in
            // FreeNative.
            global::Encoder.AACEncoder* ptr = (global::Encoder.AACEncoder*)Module1.@new(40uL);
            bool constructed = false;
            global::Encoder.AACEncoder* value;
            try
            {
                if (ptr != null)
                {
                    value = Module1.eea(ptr);
                }
                else
                {
                    // With no block, encoder stays null, and FreeNative then has nothing to free.
                    value = null;
                }
                constructed = true;
            }
            finally
            {
                // constructed is still false only if eea threw. In that case the raw block is freed
                // here, because no object owns it yet.
                if (!constructed)
                {
                    Module1.delete(ptr, 40uL);
                }
            }
            encoder = value;
            base.Codec = Codec.AAC;
            DelegateInvocation.Invoke();
        }

        private void Destroy()
        {
            // With the flag set, a second Dispose() does nothing.
            if (!m_isDisposed)
            {
                FreeNative();
                m_isDisposed = true;
            }
        }

        private unsafe void FreeNative()
        {
            global::Encoder.AACEncoder* ptr = encoder;
            if (ptr != null)
            {
                Module1.eeb(ptr);
                Module1.delete(ptr, 40uL);
            }
            // Clearing the pointer keeps a later FreeNative from freeing the block twice,
            // including after Dispose(false), which leaves m_isDisposed unset.
            encoder = null;
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Destroy();
                return;
            }
            FreeNative();
        }

        public sealed override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
