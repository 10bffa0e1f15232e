/*
 * Owns a native OpusEncoderImpl and frees it either through Dispose or, if Dispose is never
 * called, through its finalizer. Dispose() goes through the flag in Destroy and suppresses
 * finalization; the finalizer calls Dispose__Private directly, whose null check and pointer reset
 * keep the native object from being freed twice.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Text;

namespace GarriTor.Encoder
{
    /// <summary>
    /// Implementation of Opus Encoder class
    /// </summary>
    public class OpusEncoder : AAudioEncoderBase, IDisposable
    {
        private unsafe global::Encoder.OpusEncoderImpl* encoder = null;
        private bool m_isDisposed = false;
        private byte[] privateData;
        public unsafe OpusEncoder()
        {
            encoder = global::Encoder.OpusEncoderImpl.New();

            m_isDisposed = false;
            privateData = null;
            DelegateInvocation.Invoke();

            base.Codec = Codec.Opus;
        }

        /// <summary>
        /// Runs only when Dispose was not called, since Dispose suppresses finalization.
        /// </summary>
        ~OpusEncoder()
        {
            Dispose(false);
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
            // Dispose then Delete, then clearing the field, so a later call sees null and skips
            // both.
            global::Encoder.OpusEncoderImpl* enc = this.encoder;
            if (enc != null)
            {
                enc->Dispose();
                global::Encoder.OpusEncoderImpl.Delete(enc);
            }
            this.encoder = null;
        }

        /// <summary>
        /// Returns null; no configuration block is produced here.
        /// </summary>
        public override MediaBuffer<byte> GetDecoderConfigurationInfo()
        {
            return null;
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
