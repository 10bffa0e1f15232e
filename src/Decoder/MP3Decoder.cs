/*
 * Owns a native MPEGADecoder allocated in the constructor and released through Dispose, which
 * calls Destroy so the release runs only once per instance under managed disposal, then suppresses
 * finalization.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Text;

namespace GarriTor.Decoder
{
    /// <summary>
    /// Implementation of  MP3 decoder class
    /// </summary>
    public partial class MP3Decoder : AAudioDecoderBase, IDisposable
    {
        /// <summary>
        /// Native decoder owned by this object, assigned in the constructor.
        /// </summary>
        private unsafe global::Decoder.MPEGADecoder* decoder = null;
        private bool m_isDisposed = false;
        private AudioDecoderConfiguration configuration = null;

        public unsafe MP3Decoder()
        {
            m_isDisposed = false;
            decoder = global::Decoder.MPEGADecoder.New();

            DelegateInvocation.Invoke();
        }
        /// <summary>
        /// m_isDisposed is set only after Dispose__Private returns, so a second call finds it true
        /// and does nothing.
        /// </summary>
        private void Destroy()
        {
            if (!this.m_isDisposed)
            {
                this.Dispose__Private();
                this.m_isDisposed = true;
            }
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
