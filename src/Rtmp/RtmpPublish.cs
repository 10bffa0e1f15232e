namespace GarriTor.Rtmp
{
    using GarriTor;
    using GarriTor.Helpers;
    using System;
    using System.ComponentModel;
    using System.ComponentModel.Design;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// Handler for publishing a single Rtmp stream.
    /// </summary>
    public unsafe partial class RtmpPublish : IDisposable
    {
        /// <summary>
        /// The publisher configuration.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private RtmpPublisherConfiguration publisherConfiguration;

        /// <summary>
        /// The rtmp publish instance.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private global::RtmpPublisher* pub;

        /// <summary>
        /// Indicates whether the <see cref="StartPublish"/> method has been called.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private bool startPublishCalled;

        /// <summary>
        /// Indicates whether the <see cref="Init"/> method has been called.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool initCalled;

        /// <summary>
        /// Initializes a new instance of the RTMP publisher class.
        /// </summary>
        public RtmpPublish()
        {
            startPublishCalled = false;
            initCalled = false;

            // The native publisher is created here, but StartPublish refuses to run until Init has
            // set initCalled.
            this.pub = global::RtmpPublisher.New();
        }

        /// <summary>
        /// Deinitializes this instance.
        /// </summary>
        private void Deinit()
        {
            // The null check and the reset to null below make repeated Deinit calls harmless.
            if (this.pub != null)
            {
                this.pub->Dispose();
                Module1.delete(this.pub);
                this.pub = null;
            }
        }

        /// <summary>
        /// Start publishing the rtmp stream.
        /// </summary>
        public void StartPublish()
        {
            // The publisher configuration is read below, so starting before Init would use an
            // unset configuration.
            if (!initCalled)
            {
                throw new RtmpException("Init must be called before StartPublish can be called.");
            }

            // The native publish must start before the metadata and the codec parameters are sent
            // on it.
            this.pub->StartPublish();

            PublishMetaData();

            // Video and audio parameters are optional; a null section is skipped and that track's
            // parameters are never sent.
            if (publisherConfiguration.VideoConfiguration != null)
            {
                PublishVideoParameters(publisherConfiguration.VideoConfiguration);
            }

            if (publisherConfiguration.AudioConfiguration != null)
            {
                PublishAudioParameters(publisherConfiguration.AudioConfiguration);
            }

            // Set only after every publish step succeeds; if any step throws, the flag stays
            // false.
            startPublishCalled = true;
        }

        /// <summary>
        /// Stop publishing the rtmp stream.
        /// </summary>
        public void StopPublish()
        {
            this.pub->StopPublish();
        }

        /// <summary>
        /// Performs application-specific tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing">Indicates whether this class is being disposed.</param>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // There is no finalizer here, so the native publisher is freed only through an
            // explicit Dispose.
            if (disposing)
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
