namespace GarriTor.Encoder
{
    using GarriTor.Helpers;
    
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.ComponentModel;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// The VC1 encoder.
    /// </summary>
    public unsafe partial class VC1Encoder : APVideoEncoderBase
    {
        /// <summary>
        /// The encoder.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private global::Encoder.VC1Encoder* encoder;

        /// <summary>
        /// Indicates whether this class has been disposed.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private bool m_isDisposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="VC1Encoder"/> class.
        /// </summary>
        public VC1Encoder()
        {
            try
            {
                // RGB input and the VC1 codec are set before delegate registration, which may read
                // them.
                this.encoder = global::Encoder.VC1Encoder.New();
            
                // Use rgb input.
                this.useRGB = true;
            
                // set the codec
                this.Codec = Codec.VC1;

                // Register the delegates.
                DelegateInvocation.Invoke();
            }
            catch
            {
                // If construction fails, only the base is disposed; any native encoder already
                // created is not deleted on this path.
                base.Dispose(true);
                throw;
            }
        }

        /// <summary>
        /// Releases the resources once when the encoder is disposed.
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
        /// Dispose this instance.
        /// </summary>
        /// <param name="disposing">Indicates whether to dispose all resources.</param>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    Cleanup();
                }
                finally
                {
                    // The base is disposed in finally so it runs even if Cleanup throws.
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    // The finalizer path still runs the base's disposal, with false, after Deinit.
                    Deinit();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// Encodes the input buffer.
        /// </summary>
        /// <param name="inputBuffer">
        /// The input buffer.
        /// </param>
        /// <returns>
        /// The <see cref="CodecOperationStatus"/>.
        /// </returns>
        public override CodecOperationStatus Transform(MediaBuffer<byte> inputBuffer)
        {
            // The shared base Transform drives the encoder through the IBaseVideoEncoder
            // interface.
            return Transform((global::Encoder.IBaseVideoEncoder*)encoder, inputBuffer);
        }
    }
}
