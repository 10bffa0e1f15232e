/*
 * Wraps a native OpusDecoderImpl: the constructor creates it, GetPitch reads from it, and disposal
 * calls its Dispose, deletes it and clears the pointer. Clearing the pointer makes a later
 * Dispose__Private call a no-op, even on the Dispose(false) path that does not set the flag.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Text;

namespace GarriTor.Decoder
{
    /// <summary>
    /// Implementation of  Opus decoder class
    /// </summary>
    public class OpusDecoder : AAudioDecoderBase, IDisposable
    {
        private AudioDecoderConfiguration configuration = null;
        unsafe global::Decoder.OpusDecoderImpl* decoder = null;
        private bool m_isDisposed = false;

        public unsafe OpusDecoder()
        {
            decoder = global::Decoder.OpusDecoderImpl.New();
            DelegateInvocation.Invoke();
        }
        private void Destroy()
        {
            if (!this.m_isDisposed)
            {
                this.Dispose__Private();
                this.m_isDisposed = true;
            }
        }
        private unsafe void Dispose__Private()
        {
            // Copies the pointer so the native Dispose and Delete act on one value before the
            // field is cleared.
            global::Decoder.OpusDecoderImpl* dec = decoder;
            if (dec != null)
            {
                dec->Dispose();
                global::Decoder.OpusDecoderImpl.Delete(dec);
            }
            decoder = null;
        }


        /// <summary>
        /// Reads straight through the native pointer, so it is valid only between construction and
        /// disposal.
        /// </summary>
        internal unsafe int GetPitch()
        {
            return decoder->GetPitch();
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Destroy();
            }
            else
            {
                Dispose__Private();
            }
        }
        public override sealed void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
