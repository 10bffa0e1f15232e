namespace GarriTor.Rtp
{
    /// <summary>
    /// One SRTP stream (AES-CM-128 with HMAC-SHA1-80): the SSRC it is for, and the master key and
    /// master salt that its session keys are derived from.
    /// </summary>
    public class SRtpStreamConfiguration
    {
        public uint Ssrc { get; set; }

        /// <summary>
        /// The master key, 16 bytes.
        /// </summary>
        public byte[] MasterKey { get; set; }

        /// <summary>
        /// The master salt, 14 bytes.
        /// </summary>
        public byte[] MasterSalt { get; set; }
    }
}
