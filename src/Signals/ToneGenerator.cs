namespace GarriTor.Signals
{
    using GarriTor.Helpers;
    
    using System;
    using System.ComponentModel;
    using System.ComponentModel.Design;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows.Forms;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Wraps the native tone generator: its sample frequency, bits per sample and Init.
    /// </summary>
    public unsafe class ToneGenerator : IDisposable
    {
        /// <summary>
        /// Internal tone generator.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private InternalToneGenerator* pimpl;        
        
        /// <summary>
        /// Indicates whether the object has been disposed.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool m_isDisposed;
        
        /// <summary>
        /// Initializes a new instance of the tone generator class.
        /// </summary>
        public ToneGenerator()
        {
            // Reset the member variables.
            m_isDisposed = false;
            
            // Initialize the member variables.
            this.pimpl = Module1.@new<InternalToneGenerator>();
            // The outer block from @new holds only this native pointer, and Deinit frees both.
            this.pimpl->pimpl = global::Signals.ToneGenerator.New();
            
            // Register the delegates.
            DelegateInvocation.Invoke();
        }
        
        /// <summary>
        /// Release unmanaged resources allocated by this class.
        /// </summary>
        ~ToneGenerator()
        {
            Dispose(false);
        }

        /// <summary>
        /// Releases the resources once when the object is disposed.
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
        /// Deinitialize the object.
        /// </summary>
        private void Deinit()
        {
            // Deinit dereferences pimpl before the null check, so it relies on the outer block
            // existing.
            if (this.pimpl->pimpl != null)
            {
                this.pimpl->pimpl->Dispose();
                Module1.delete(this.pimpl->pimpl);
            }
            
            this.pimpl->pimpl = null;
            // The outer block is deleted but pimpl is not cleared, so only Cleanup's disposed flag
            // stops a second delete.
            Module1.delete(this.pimpl);
        }

        /// <summary>
        /// Initializes this class.
        /// </summary>
        /// <returns>Indicates whether the instance was initialized successfully.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Init()
        {
            // Set SampleFrequency before calling Init, since the native generator starts from its
            // current settings.
            return this.pimpl->pimpl->Init();
        }
        
        /// <summary>
        /// Gets or sets the sample frequency.
        /// </summary>
        /// <value>The sample frequency.</value>
        public int SampleFrequency
        {
            set
            {
                this.pimpl->pimpl->SampleFrequency((UInt32)value);
            }
            get
            {
                return (int)this.pimpl->pimpl->SampleFrequency();
            }
        }

        /// <summary>
        /// Gets the bits per sample.
        /// </summary>
        /// <value>The bits per sample.</value>
        public int BitsPerSample
        {
            get
            {
                return (int)this.pimpl->pimpl->BitsPerSample();
            }
        }

        /// <summary>
        /// Gets the channels.
        /// </summary>
        /// <value>The channels.</value>
        public int Channels
        {
            get
            {
                // The generator always reports mono output, one channel, whatever the native
                // setting.
                return 1;
            }
        }

        /// <summary>
        /// Dispose this instance.
        /// </summary>
        /// <param name="disposing">Indicates whether the object should be disposed.</param>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Cleanup();
            }
            else
            {
                Deinit();
            }
        }
        
        /// <summary>
        /// Releases all resources used by this class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
