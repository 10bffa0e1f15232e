namespace GarriTor.Rtp
{
    using System;

    /// <summary>
    /// An RTCP compound packet (RFC 3550): RTCP packets one after the other, filling the datagram.
    /// Once protected, all but the first packet is encrypted and the SRTCP trailer follows, so the
    /// packet keeps its bytes as they are.
    /// </summary>
    public class RtcpCompoundPacket
    {
        private byte[] data = new byte[0];

        /// <summary>
        /// Reads the compound packet that starts at index and runs to the end of the data, and
        /// moves index past it.
        /// </summary>
        /// <exception cref="ArgumentException">No whole RTCP version 2 packet starts at index.</exception>
        public void ParseData(byte[] buffer, ref uint index)
        {
            long count = buffer.Length - (long)index;
            if (count < 8 || buffer[index] >> 6 != 2 || 4 * ((buffer[index + 2] << 8 | buffer[index + 3]) + 1) > count)
                throw new ArgumentException("No whole RTCP version 2 packet starts at the index.", "buffer");

            data = new byte[count];
            Buffer.BlockCopy(buffer, (int)index, data, 0, (int)count);
            index = (uint)buffer.Length;
        }

        /// <summary>
        /// The compound packet's bytes, as a copy.
        /// </summary>
        public OffsetBuffer<byte> ToOffsetBuffer()
        {
            return new OffsetBuffer<byte>((byte[])data.Clone());
        }
    }
}
