namespace GarriTor.Rtp
{
    /// <summary>
    /// Protects and unprotects RTP and RTCP packets with SRTP, for the streams added to it.
    /// </summary>
    public interface ISRtpSession
    {
        SRtpStatusCode AddStream(SRtpStreamConfiguration streamConfiguration);

        SRtpStatusCode RemoveStream(SRtpStreamConfiguration streamConfiguration);

        SRtpStatusCode Protect(ref RtpPacket inputRaw);

        SRtpStatusCode Protect(ref RtcpCompoundPacket inputRaw);

        SRtpStatusCode UnProtect(ref RtpPacket inputRaw);

        SRtpStatusCode UnProtect(ref RtcpCompoundPacket inputRaw);
    }
}
