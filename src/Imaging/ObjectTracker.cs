namespace GarriTor.Imaging
{
    using GarriTor.Helpers;
    
    using System;
    using System.ComponentModel.Design;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.ComponentModel;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// Provides point tracking functionality.
    /// </summary>
    public unsafe class ObjectTracker : IDisposable
    {
        /// <summary>
        /// Object tracker configuration.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private ObjectTrackerConfiguration configuration;

        /// <summary>
        /// Indicates whether this class has been disposed.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool m_isDisposed;

        /// <summary>
        /// The object tracker instance.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private InternalObjectTracker* impl;

        /// <summary>
        /// Initializes a new instance of the <see cref="ObjectTracker"/> class.
        /// </summary>
        public ObjectTracker()
        {
            // Reset the member variables.
            m_isDisposed = false;

            // Initialize the member variables.
            this.impl = Module1.@new<InternalObjectTracker>();            
            // If @new returns null, no native tracker is created, and Init would then dereference
            // null.
            if (this.impl != null)
            {
                this.impl->Tracker = ImageProcessing.ObjectTrackingNative.New();
            }
        }

        /// <summary>
        /// Release unmanaged resources allocated by this class.
        /// </summary>
        ~ObjectTracker()
        {
            Dispose(false);
        }

        /// <summary>
        /// Releases the resources once when this object is disposed.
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
        /// Deinitialize this object.
        /// </summary>
        private void Deinit()
        {
            if (this.impl != null)
            {
                // Only the outer block is deleted here; the impl pointer is not reset, so
                // Cleanup's flag stops a double delete.
                this.impl->Dispose();
                Module1.delete(this.impl);                    
            }
        }

        /// <summary>
        /// Initializes an instance of this class.
        /// </summary>
        /// <param name="configuration">Object tracker configuration.</param>
        /// <returns>Indicates whether this class was initialized.</returns>
        [return : MarshalAs(UnmanagedType.U1)]
        public bool Init(ObjectTrackerConfiguration configuration)
        {
            // The native Init result is ignored, and counts are cast to UInt32, so a negative
            // value wraps; the method always returns true.
            this.configuration = configuration;
            this.impl->Tracker->Init((UInt32)configuration.FilterSize, (UInt32)configuration.NumScaleLevels, (UInt32)configuration.ScaleWindowSize, configuration.RegularizerSpace, configuration.NuSpace, configuration.RegularizerScale, configuration.NuScale, configuration.ScalePyramidAlpha);
            return true;
        }

        /// <summary>
        /// Dispose the object.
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
        /// Dispose the object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
