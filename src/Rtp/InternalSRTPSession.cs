namespace GarriTor.Rtp
{
    using GarriTor.Helpers;
    
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// Holds the native SRTP session context.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public unsafe struct InternalSRTPSession
    {
        /// <summary>
        /// Native srtp_ctx_t_ pointer set by srtp_create in SRtpSession.Init and freed by
        /// srtp_dealloc in SRtpSession.Deinit.
        /// </summary>
        public global::srtp_ctx_t_* context;
    }
}
