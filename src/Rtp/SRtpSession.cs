namespace GarriTor.Rtp
{
    using System;
    using System.ComponentModel;
    using System.ComponentModel.Design;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    using GarriTor;
    using GarriTor.Helpers;
    
    /// <summary>
    /// Protects and unprotects RTP and RTCP packets with SRTP.
    /// </summary>
    public unsafe partial class SRtpSession : ISRtpSession, IDisposable
    {
        /// <summary>
        /// The lock object to sync the init of SRTP.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private static object initLockObject = new object();
        
        /// <summary>
        /// Indicates whether the SRTP kernel has been initialized.
        /// </summary>
        private static bool isKernelInitialized = false;

        /// <summary>
        /// Indicates whether this class has been initialized.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private bool isInitialized;
        
        /// <summary>
        /// The instance count.
        /// </summary>
        private long instanceCount;

        /// <summary>
        /// Indicates whether this class has been disposed.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private bool m_isDisposed;

        /// <summary>
        /// The implementation handle.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private InternalSRTPSession* pimpl;
        
        /// <summary>
        /// Initializes a new instance of the SRTP session class.
        /// </summary>
        public SRtpSession()
        {
            // instanceCount is a per-instance field and is always reset to zero, so it counts
            // nothing across sessions.
            instanceCount = 0;
            // One static lock covers kernel init, session creation and teardown, so no two
            // sessions touch the SRTP library at once.
            lock(initLockObject)
            {
                // Clear our instances members.
                m_isDisposed = false;
                isInitialized = false;

                // Make sure we can hook our interface to our implementation instance.
                pimpl = Module1.@new<InternalSRTPSession>();

                // Init the SRTP lib kernel here.
                if (!isKernelInitialized)
                {
                    // srtp_init runs once per process; the static flag is read and written only
                    // under initLockObject.
                    Module1.srtp_init();
                    isKernelInitialized = true;
                }

                // Initialize this session.
                Init();    
            }
        }
        
        /// <summary>
        /// Release unmanaged resources allocated by this class.
        /// </summary>
        ~SRtpSession()
        {
            Dispose(false);
        }

        /// <summary>
        /// Releases the resources once when this class is disposed.
        /// </summary>
        private void Cleanup()
        {
            // The disposed flag stops a second Dispose from calling srtp_dealloc or delete on the
            // same pointers again.
            if (!m_isDisposed)
            {
                Deinit();
                m_isDisposed = true;
            }
        }

        /// <summary>
        /// Deinitialize this class.
        /// </summary>
        private void Deinit()
        {
            lock(initLockObject)
            {
                // The context must be freed before the pimpl block that holds it; the reverse
                // order would read freed memory.
                Module1.srtp_dealloc(pimpl->context);
                Module1.delete(pimpl);
            }
        }

        /// <summary>
        /// Remove the stream datachunk and the associated key.
        /// </summary>
        /// <returns>The code indicating the result of this operation.</returns>
        public virtual SRtpStatusCode RemoveStream(SRtpStreamConfiguration streamConfiguration)
        {
            return (SRtpStatusCode)Module1.srtp_remove_stream(pimpl->context, streamConfiguration.Ssrc);
        }
        
        /// <summary>
        /// Protect the given raw Rtcp buffer according to the configuration provided at construction.
        /// </summary>
        /// <param name="inputRaw">The input raw Rtcp compount packet bytes.
        /// On successful return this value contains the output as the integer equal to the result code indicating 0 = success.</param>
        /// <returns>The code indicating the result of this operation.</returns>
        public virtual SRtpStatusCode Protect(ref RtcpCompoundPacket inputRaw)
        {
            SRtpStatusCode retVal;
            
            OffsetBuffer<Byte> buffer = null;
            // Protect works on the flat packet bytes; the final argument true selects RTCP
            // handling.
            buffer = inputRaw.ToOffsetBuffer();
            retVal = Protect(ref buffer, true);
            
            // The caller's packet is replaced only on success, so on failure inputRaw keeps its
            // original contents.
            if (retVal == SRtpStatusCode.Ok)
            {
                // If we are successful, convert the buffer back into the rtcp packet.
                inputRaw = new RtcpCompoundPacket();
                UInt32 index = 0;
                // The protected bytes are parsed again from the start of the array, offset 0, to
                // rebuild the compound packet.
                inputRaw.ParseData(buffer.Array, ref index);                
            }
            
            return retVal;
        }
        
        /// <summary>
        /// Protect the given raw Rtp buffer according to the configuration provided at construction.
        /// </summary>
        /// <param name="inputRaw">The input raw Rtp packet bytes.
        /// On successful return this value contains the output as the integer equal to the result code indicating 0 = success.</param>
        /// <returns>The code indicating the result of this operation.</returns>
        public virtual SRtpStatusCode Protect(ref RtpPacket inputRaw)
        {
            SRtpStatusCode retVal;
            
            OffsetBuffer<Byte> buffer = null;
            buffer = inputRaw.ToOffsetBuffer();
            // false selects RTP handling; the same buffer is then rebuilt into a packet only on a
            // zero status.
            retVal = Protect(ref buffer, false);
            
            // If we are successful, convert the buffer back into the rtp packet.
            if (retVal == SRtpStatusCode.Ok)
            {
                inputRaw = new RtpPacket(buffer);                
            }
            
            return retVal;
        }

        /// <summary>
        /// UnProtect the given raw Rtcp buffer according to the configuration provided at construction.
        /// </summary>
        /// <param name="inputRaw">The input raw Rtcp compound packet bytes.
        /// On successful return this value contains the output as the integer equal to the result code indicating 0 = success.</param>
        /// <returns>The code indicating the result of this operation.</returns>
        public virtual SRtpStatusCode UnProtect(ref RtcpCompoundPacket inputRaw)
        {
            SRtpStatusCode retVal;
            
            OffsetBuffer<Byte> buffer = null;
            buffer = inputRaw.ToOffsetBuffer();
            // UnProtect with true checks and decrypts RTCP; the packet is reparsed only when the
            // status is 0.
            retVal = UnProtect(ref buffer, true);
            
            if (retVal == SRtpStatusCode.Ok)
            {
                // If we are successful, convert the buffer back into the rtcp packet.
                inputRaw = new RtcpCompoundPacket();
                UInt32 index = 0;
                inputRaw.ParseData(buffer.Array, ref index);                
            }
            
            return retVal;
        }
        
        /// <summary>
        /// UnProtect the given raw Rtp buffer according to the configuration provided at construction.
        /// </summary>
        /// <param name="inputRaw">The input raw Rtp packet bytes.
        /// On successful return this value contains the output as the integer equal to the result code indicating 0 = success.</param>
        /// <returns>The code indicating the result of this operation.</returns>
        public virtual SRtpStatusCode UnProtect(ref RtpPacket inputRaw)
        {
            SRtpStatusCode retVal;
            
            OffsetBuffer<Byte> buffer = null;
            buffer = inputRaw.ToOffsetBuffer();
            // false selects RTP; a nonzero status leaves the caller's packet unchanged.
            retVal = UnProtect(ref buffer, false);
            
            // If we are successful, convert the buffer back into the rtp packet.
            if (retVal == SRtpStatusCode.Ok)
            {
                inputRaw = new RtpPacket(buffer);                
            }
            
            return retVal;
        }
        
        /// <summary>
        /// Initializes this class.
        /// </summary>
        /// <returns>Indicates whether the initialization succeeded.</returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [return: MarshalAs(UnmanagedType.U1)]
        private bool Init()
        {
            lock(initLockObject)
            {
                // A null policy creates a session with no streams; streams are added later, and
                // RemoveStream deletes them by SSRC.
                if (Module1.srtp_create(&pimpl->context, null) != 0)
                {
                    // The constructor discards this result, so a failed create leaves
                    // isInitialized false without throwing.
                    return false;
                }

                isInitialized = true;
                return true;
            }
        }

        /// <summary>
        /// Performs application-specific tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing">Indicates whether this class is being disposed.</param>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Explicit disposal goes through Cleanup's once-only guard; the finalizer calls Deinit
            // directly.
            if (disposing)
            {
                Cleanup();
            }
            else
            {
                // This finalizer path skips the disposed check; a finalized object was never
                // disposed, because Dispose suppresses finalization.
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
