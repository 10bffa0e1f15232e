/*
 * Holds a pointer to a native DTSDecoderImpl created in the constructor and releases it through
 * the dispose pattern. Dispose() routes through Destroy, whose flag makes repeated managed
 * disposal run the native release at most once, then suppresses finalization.
 */
using GarriTor.Decoder;
using System;
using System.Runtime.ExceptionServices;
using System.Text;

namespace GarriTor.Decoder
{
    /// <summary>
    /// Implementation of  DTS audio decoder class
    /// </summary>
    public partial class DTSDecoder : AAudioDecoderBase, IDisposable
    {
        private AudioDecoderConfiguration configuration = null;
        /// <summary>
        /// Native object owned by this instance; null until the constructor calls New.
        /// </summary>
        private unsafe global::Decoder.DTSDecoderImpl* decoder = null;
        private bool m_isDisposed = false;

        public unsafe DTSDecoder()
        {
            decoder = global::Decoder.DTSDecoderImpl.New();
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
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // Managed disposal goes through the flag check in Destroy; the other branch calls
            // Dispose__Private directly without setting m_isDisposed.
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
