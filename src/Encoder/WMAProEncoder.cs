/*
 * Owns a native WMAEncoder created in the constructor and released once through Dispose, with its
 * codec defaulting to WMA_Pro.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Text;

namespace GarriTor.Encoder
{
    /// <summary>
    /// Implementation of WMAPro Encoder class
    /// </summary>
    public partial class WMAProEncoder : AAudioEncoderBase, IDisposable
    {
        private unsafe global::Encoder.WMAEncoder* encoder = null;
        private bool m_isDisposed = false;
        
        public unsafe WMAProEncoder()
        {
            // Unlike the other encoders, Invoke runs before the native encoder is created.
            DelegateInvocation.Invoke();
            encoder = global::Encoder.WMAEncoder.New();
            // A default only: AudioEncoderFactory replaces it with WMA_V9 through an object
            // initializer, which runs after this constructor.
            base.Codec = Codec.WMA_Pro;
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
