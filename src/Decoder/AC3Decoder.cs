/*
 * Owns one native decoder object that lives outside the managed heap. The constructor allocates a
 * 616-byte block, has Module1.eel build it and keeps the result in decoder. Dispose(true) releases
 * it through Destroy and eyo (in AudioDecoders.Native.cs), and Destroy's flag runs the release at
 * most once. Dispose(false) calls eyo directly; eyo clears the pointer, so a repeat frees nothing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace GarriTor.Decoder
{
    public partial class AC3Decoder : AAudioDecoderBase, IDisposable
    {
        /// <summary>
        /// Null when the allocation returned null, and again after eyo has freed the block.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private unsafe global::Decoder.AC3Decoder* decoder;

        /// <summary>
        /// Only Destroy sets this, so the Dispose(false) path leaves it false.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool m_isDisposed;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private AudioDecoderConfiguration configuration;

        /// <summary>
        /// Same ownership pattern as AACEncoder, with a 616-byte native block.
        /// </summary>
        public unsafe AC3Decoder()
        {
            m_isDisposed = false;
            global::Decoder.AC3Decoder* ptr = (global::Decoder.AC3Decoder*)Module1.@new(616uL);
            // If eel throws, constructed stays false and the finally frees the raw 616-byte block
            // before the exception leaves the constructor.
            bool constructed = false;
            global::Decoder.AC3Decoder* value;
            try
            {
                // A null allocation skips eel and leaves decoder null.
                if (ptr != null)
                {
                    value = Module1.eel(ptr);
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
                    Module1.delete(ptr, 616uL);
                }
            }
            // The field takes the pointer only after construction succeeded, and from then on eyo
            // alone frees it.
            decoder = value;
            DelegateInvocation.Invoke();
        }

        /// <summary>
        /// Guards eyo so that Dispose runs it at most once.
        /// </summary>
        private void Destroy()
        {
            if (!m_isDisposed)
            {
                eyo();
                m_isDisposed = true;
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // With disposing true, the release goes through the once-only flag. Otherwise eyo runs
            // directly and relies on its own null check.
            if (disposing)
            {
                Destroy();
                return;
            }
            eyo();
        }

        public sealed override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
