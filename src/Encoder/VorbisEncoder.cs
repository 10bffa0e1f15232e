/*
 * Owns a native VorbisEncoder created in the constructor, sets the base codec to Vorbis, and
 * releases the native object once through Dispose; Dispose__Private clears the pointer after
 * Dispose and Delete so the Dispose(false) path, which sets no flag, cannot free it twice.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Text;

namespace GarriTor.Encoder
{
    /// <summary>
    /// Implementation of Vorbis Encoder class
    /// </summary>
    public class VorbisEncoder : AAudioEncoderBase, IDisposable
    {
        private unsafe global::Encoder.VorbisEncoder* encoder = null;
        private bool m_isDisposed = false;
        private byte[] privateData;

        public unsafe VorbisEncoder()
        {
            encoder = global::Encoder.VorbisEncoder.New();
            m_isDisposed = false;
            privateData = null;
            DelegateInvocation.Invoke();
            // Sets the codec the base class reports for this encoder.
            base.Codec = Codec.Vorbis;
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
            global::Encoder.VorbisEncoder* enc = this.encoder;
            if (enc != null)
            {
                enc->Dispose();
                global::Encoder.VorbisEncoder.Delete(enc);
            }
            this.encoder = null;
        }
        /// <summary>
        /// Always reports 0; a subclass may override it since it is virtual.
        /// </summary>
        public virtual uint GetUnEncodedBytes()
        {
            return 0;
        }
        /// <summary>
        /// Managed disposal goes through the flag in Destroy; the other branch calls
        /// Dispose__Private directly.
        /// </summary>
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
