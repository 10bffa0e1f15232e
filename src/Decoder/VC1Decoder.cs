namespace GarriTor.Decoder
{
    using GarriTor.Helpers;
    
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.ComponentModel;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// The vc 1 decoder.
    /// </summary>
    public unsafe partial class VC1Decoder : AVideoDecoderBase, IDisposable
    {
        /// <summary>
        /// Indicates whether this class has been disposed.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private bool m_isDisposed;

        /// <summary>
        /// The video codec context.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private global::Decoder.VC1Decoder* decoder;

        /// <summary>
        /// The VC1 decoder.
        /// </summary>
        public VC1Decoder()
        {
            try
            {
                // If creation or delegate registration throws, Dispose frees whatever was already
                // built before the exception is rethrown.
                this.decoder = global::Decoder.VC1Decoder.New();
                
                // Register the delegates.
                DelegateInvocation.Invoke();
            }
            catch
            {
                // Dispose also suppresses finalization, so a failed construction does not run
                // Deinit again in the finalizer.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Release unmanaged resources allocated by this class.
        /// </summary>
        ~VC1Decoder()
        {
            Dispose(false);
        }

        /// <summary>
        /// Releases the resources once when the decoder is disposed.
        /// </summary>
        private void Cleanup()
        {
            if (!m_isDisposed)
            {
                Deinit();
                m_isDisposed = true;
            }
        }

        /// <summary>
        /// Predicts the frame type of the input buffer.
        /// </summary>
        /// <param name="inputBuffer">
        /// The input buffer.
        /// </param>
        /// <returns>
        /// The <see cref="VideoFrameType"/>.
        /// </returns>
        public override VideoFrameType Predict(MediaBuffer<byte> inputBuffer)
        {
            // Frame type prediction is not done here; every input gives Unknown.
            return VideoFrameType.Unknown;
        }

        /// <summary> 
        /// Dispose the decoder.
        /// </summary>
        /// <param name="disposing">Indicates whether the object should be disposed.</param>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    Cleanup();
                }
                finally
                {
                    // The base is disposed even if Cleanup throws, so its resources are released
                    // either way.
                    base.Dispose();
                }
            }
            else
            {
                Deinit();
            }
        }


        /// <summary>
        /// Releases all resources used by this class.
        /// </summary>
        public sealed override void Dispose()
        {
            // Sealing Dispose keeps the order fixed: this class cleans up first, then the base.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
