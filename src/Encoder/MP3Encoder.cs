/*
 * Owns a native MPEGAEncoder created in the constructor, reports its codec as MP3 through the base
 * class, and frees the native encoder through the dispose pattern; it supplies no decoder
 * configuration block.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Text;

namespace GarriTor.Encoder
{
    /// <summary>
    /// Implementation of  MP3 Encoder class
    /// </summary>
    public partial class MP3Encoder : AAudioEncoderBase, IDisposable
    {
        private unsafe global::Encoder.MPEGAEncoder* encoder = null;
        private bool m_isDisposed = false;
        
        public unsafe MP3Encoder()
        {
            m_isDisposed = false;
            encoder = global::Encoder.MPEGAEncoder.New();

            DelegateInvocation.Invoke();
            // Set after the native encoder exists, so the base class reports MP3 from construction
            // on.
            base.Codec = Codec.MP3;
        }
        private void Destroy()
        {
            if (!this.m_isDisposed)
            {
                this.Dispose__Private();
                this.m_isDisposed = true;
            }
        }

        /// <summary>
        /// Always null, so callers must handle a missing configuration block.
        /// </summary>
        public override MediaBuffer<byte> GetDecoderConfigurationInfo()
        {
            return null;
        }

        /// <summary>
        /// Calls through Destroy so repeated managed disposal frees the native MPEG encoder only
        /// once.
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
        /// <summary>
        /// Sealed so subclasses change cleanup only through Dispose(bool); finalization is
        /// suppressed after the managed path.
        /// </summary>
        public override sealed void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
