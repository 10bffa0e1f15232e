namespace GarriTor.Rtp
{
    using System;

    /// <summary>
    /// The streams of the session and the protect and unprotect calls on packet bytes.
    /// </summary>
    public unsafe partial class SRtpSession
    {
        /// <summary>
        /// The most that protecting adds: the SRTCP index word and the 10-byte tag.
        /// </summary>
        private const int MaxTrailerLength = 14;

        /// <summary>
        /// Adds the stream of one SSRC; a session made with no policy has none, and protecting
        /// needs one.
        /// </summary>
        /// <returns>Ok; BadParameter for a key that is not 16 bytes, a salt that is not 14, or an
        /// SSRC that has a stream already.</returns>
        public virtual SRtpStatusCode AddStream(SRtpStreamConfiguration streamConfiguration)
        {
            byte[] masterKey = streamConfiguration.MasterKey, masterSalt = streamConfiguration.MasterSalt;
            if (masterKey == null || masterSalt == null || masterKey.Length != 16 || masterSalt.Length != 14)
                return SRtpStatusCode.BadParameter;

            // The policy carries the master key followed by the master salt.
            byte[] key = new byte[30];
            Buffer.BlockCopy(masterKey, 0, key, 0, 16);
            Buffer.BlockCopy(masterSalt, 0, key, 16, 14);
            fixed (byte* keyBytes = key)
            {
                srtp_policy_t policy = new srtp_policy_t { ssrc = streamConfiguration.Ssrc, key = keyBytes };
                return (SRtpStatusCode)Module1.srtp_add_stream(pimpl->context, &policy);
            }
        }

        /// <summary>
        /// Protects the packet bytes; on success buffer holds the protected packet.
        /// </summary>
        public virtual SRtpStatusCode Protect(ref OffsetBuffer<byte> buffer, bool rtcp)
        {
            return Run(ref buffer, true, rtcp);
        }

        /// <summary>
        /// Checks and decrypts the packet bytes; on success buffer holds the plain packet.
        /// </summary>
        public virtual SRtpStatusCode UnProtect(ref OffsetBuffer<byte> buffer, bool rtcp)
        {
            return Run(ref buffer, false, rtcp);
        }

        /// <summary>
        /// The SRTP calls work in place and change the length, so the packet goes into an array
        /// with room for the trailer, and the result is an array of exactly its new length (the
        /// callers parse the whole array).
        /// </summary>
        private SRtpStatusCode Run(ref OffsetBuffer<byte> buffer, bool protect, bool rtcp)
        {
            byte[] packet = new byte[buffer.Count + (protect ? MaxTrailerLength : 0)];
            Array.Copy(buffer.Array, buffer.Offset, packet, 0, buffer.Count);
            int length = buffer.Count;
            srtp_err_status_t status;
            fixed (byte* data = packet)
            {
                if (protect)
                    status = rtcp ? Module1.srtp_protect_rtcp(pimpl->context, data, &length) : Module1.srtp_protect(pimpl->context, data, &length);
                else
                    status = rtcp ? Module1.srtp_unprotect_rtcp(pimpl->context, data, &length) : Module1.srtp_unprotect(pimpl->context, data, &length);
            }

            if (status == srtp_err_status_t.srtp_err_status_ok)
            {
                Array.Resize(ref packet, length);
                buffer = new OffsetBuffer<byte>(packet);
            }

            return (SRtpStatusCode)status;
        }
    }
}
