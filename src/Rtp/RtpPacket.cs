namespace GarriTor.Rtp
{
    using System;

    /// <summary>
    /// An RTP packet (RFC 3550): the version 2 header with its CSRC list and header extension,
    /// then the payload.
    /// </summary>
    public class RtpPacket
    {
        private readonly byte[] data;

        /// <summary>
        /// Takes a copy of the packet's bytes.
        /// </summary>
        /// <exception cref="ArgumentException">The bytes hold no whole RTP header.</exception>
        public RtpPacket(OffsetBuffer<byte> buffer)
        {
            data = buffer.ToArray();
            int header = 12;
            if (data.Length >= header)
            {
                header += 4 * (data[0] & 0x0F);
                if ((data[0] & 0x10) != 0)
                    header += data.Length >= header + 4 ? 4 + 4 * (data[header + 2] << 8 | data[header + 3]) : 4;
            }

            if (data.Length < header || data[0] >> 6 != 2)
                throw new ArgumentException("The bytes hold no whole RTP version 2 header.", "buffer");
        }

        /// <summary>
        /// The packet's bytes, as a copy.
        /// </summary>
        public OffsetBuffer<byte> ToOffsetBuffer()
        {
            return new OffsetBuffer<byte>((byte[])data.Clone());
        }
    }
}
