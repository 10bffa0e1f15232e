/*
 * Tests SRtpSession by protecting RTP and RTCP packets in one session and unprotecting them in
 * another that has the same SSRC, master key and salt. The checks cover packet lengths, which
 * bytes stay in clear, the SRTCP index, authentication and replay results, rollover across the
 * 16-bit sequence wrap, stream add and remove, and independent dispose. Rtp and Rtcp build fixed
 * test packets. Protect and UnProtect wrap the session calls, so one theory can run the same steps
 * on either kind of packet and inspect the bytes left after a failure. Two tests compare
 * SrtpCipher.CounterMode and the session's output with the RFC 3711 test vectors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using GarriTor;
using GarriTor.Rtp;
using Xunit;

namespace GarriTor.Tests
{
    public class SrtpTests
    {
        private const uint Ssrc = 0xCAFEBABE;

        private static byte[] Hex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
        }

        private static SRtpStreamConfiguration Stream(byte keyByte = 1)
        {
            // A 16-byte master key of one repeated byte and a 14-byte master salt. keyByte 2 gives
            // the different key used in SessionsLiveTogetherAndDisposeFreesOnce.
            return new SRtpStreamConfiguration { Ssrc = Ssrc, MasterKey = Enumerable.Repeat(keyByte, 16).ToArray(), MasterSalt = Hex("00B52D2075E13CA75FC62696D9B3") };
        }

        private static SRtpSession Session(SRtpStreamConfiguration stream)
        {
            SRtpSession session = new SRtpSession();
            // AddStream must succeed for every session the tests use.
            Assert.Equal(SRtpStatusCode.Ok, session.AddStream(stream));
            return session;
        }

        private static RtpPacket Rtp(ushort sequence)
        {
            // 36 bytes: a 12-byte header and 24 payload bytes.
            byte[] data = new byte[36];
            // Version 2 with no padding, extension or CSRC; the next byte gives payload type 96
            // with the marker clear.
            data[0] = 0x80;
            data[1] = 96;
            data[2] = (byte)(sequence >> 8);
            data[3] = (byte)sequence;
            BitConverter.GetBytes(Ssrc).Reverse().ToArray().CopyTo(data, 8);
            for (int i = 12; i < data.Length; i++)
                data[i] = (byte)(i * 7);
            return new RtpPacket(new OffsetBuffer<byte>(data));
        }

        // A sender report and an SDES packet with a CNAME, or the packet in data.
        private static RtcpCompoundPacket Rtcp(byte[] data = null)
        {
            if (data == null)
            {
                // 44 bytes: a 28-byte sender report (length 6 words, plus one) whose bytes 8 to 27
                // hold 8 to 27, then a 16-byte SDES. The SDES has one chunk: the SSRC again, item
                // type 1 of length 4, and two zero bytes to end the chunk.
                data = new byte[44];
                for (int i = 8; i < 28; i++)
                    data[i] = (byte)i;
                new byte[] { 0x80, 200, 0, 6 }.CopyTo(data, 0);
                new byte[] { 0x81, 202, 0, 3 }.CopyTo(data, 28);
                new byte[] { 1, 4, (byte)'c', (byte)'n', (byte)'a', (byte)'m' }.CopyTo(data, 36);
                byte[] ssrc = BitConverter.GetBytes(Ssrc).Reverse().ToArray();
                ssrc.CopyTo(data, 4);
                ssrc.CopyTo(data, 32);
            }

            RtcpCompoundPacket packet = new RtcpCompoundPacket();
            uint index = 0;
            // The compound packet is parsed starting at index 0.
            packet.ParseData(data, ref index);
            return packet;
        }

        private static byte[] Bytes(RtpPacket packet) => packet.ToOffsetBuffer().ToArray();

        private static byte[] Bytes(RtcpCompoundPacket packet) => packet.ToOffsetBuffer().ToArray();

        private static byte[] Protect(SRtpSession session, bool rtcp)
        {
            RtcpCompoundPacket report = Rtcp();
            RtpPacket packet = Rtp(1);
            // Protect must succeed; the caller gets only the bytes.
            Assert.Equal(SRtpStatusCode.Ok, rtcp ? session.Protect(ref report) : session.Protect(ref packet));
            return rtcp ? Bytes(report) : Bytes(packet);
        }

        private static SRtpStatusCode UnProtect(SRtpSession session, bool rtcp, ref byte[] data)
        {
            // Only one of the two packets is built; the other stays null and is not used.
            RtcpCompoundPacket report = rtcp ? Rtcp(data) : null;
            RtpPacket packet = rtcp ? null : new RtpPacket(new OffsetBuffer<byte>(data));
            SRtpStatusCode status = rtcp ? session.UnProtect(ref report) : session.UnProtect(ref packet);
            // The bytes are read back whatever the status, so callers can check that a failed
            // unprotect left the packet as it arrived.
            data = rtcp ? Bytes(report) : Bytes(packet);
            return status;
        }

        [Fact]
        public void RtpPacketIsEncryptedTaggedAndUnprotectedByAnotherSession()
        {
            using (SRtpSession sender = Session(Stream()), receiver = Session(Stream()))
            {
                RtpPacket packet = Rtp(1);
                byte[] plain = Bytes(packet);
                Assert.Equal(SRtpStatusCode.Ok, sender.Protect(ref packet));
                byte[] sent = Bytes(packet);
                // 10 bytes are added for the authentication tag. The header stays as it was and
                // the payload is encrypted in place.
                Assert.Equal(plain.Length + 10, sent.Length);
                Assert.Equal(plain.Take(12), sent.Take(12));
                Assert.NotEqual(plain.Skip(12), sent.Skip(12).Take(plain.Length - 12));
                // The receiver derives the same session keys from the same master key and salt, so
                // it authenticates and decrypts the packet.
                Assert.Equal(SRtpStatusCode.Ok, receiver.UnProtect(ref packet));
                Assert.Equal(plain, Bytes(packet));
            }
        }

        [Fact]
        public void RtcpPacketIsEncryptedIndexedAndUnprotectedByAnotherSession()
        {
            using (SRtpSession sender = Session(Stream()), receiver = Session(Stream()))
            {
                // Two rounds show the index going from 0 to 1, one step per protected packet.
                for (byte n = 0; n < 2; n++)
                {
                    RtcpCompoundPacket packet = Rtcp();
                    byte[] plain = Bytes(packet);
                    Assert.Equal(SRtpStatusCode.Ok, sender.Protect(ref packet));
                    byte[] sent = Bytes(packet);
                    // 14 bytes are added: 4 for the E flag and SRTCP index, and 10 for the tag.
                    // The first 8 bytes, the header and the sender's SSRC, stay in clear.
                    Assert.Equal(plain.Length + 14, sent.Length);
                    Assert.Equal(plain.Take(8), sent.Take(8));
                    Assert.NotEqual(plain.Skip(8), sent.Skip(8).Take(plain.Length - 8));
                    // The E flag and the SRTCP index, counted from 0.
                    Assert.Equal(new byte[] { 0x80, 0, 0, n }, sent.Skip(plain.Length).Take(4));
                    Assert.Equal(SRtpStatusCode.Ok, receiver.UnProtect(ref packet));
                    Assert.Equal(plain, Bytes(packet));
                }
            }
        }

        [Fact]
        public void RemovedStreamProtectsNoMoreAndAStreamIsAddedOnce()
        {
            using (SRtpSession session = Session(Stream()))
            {
                // A second add under the same SSRC is refused.
                Assert.Equal(SRtpStatusCode.BadParameter, session.AddStream(Stream()));
                Assert.Equal(SRtpStatusCode.Ok, session.RemoveStream(Stream()));
                RtpPacket packet = Rtp(1);
                RtcpCompoundPacket report = Rtcp();
                // Once the stream is removed, its SSRC has no context for RTP or RTCP, and
                // removing it again also reports NoContext.
                Assert.Equal(SRtpStatusCode.NoContext, session.Protect(ref packet));
                Assert.Equal(SRtpStatusCode.NoContext, session.Protect(ref report));
                Assert.Equal(SRtpStatusCode.NoContext, session.RemoveStream(Stream()));
                // Adding the stream back restores protection.
                Assert.Equal(SRtpStatusCode.Ok, session.AddStream(Stream()));
                Assert.Equal(SRtpStatusCode.Ok, session.Protect(ref packet));
            }
        }

        [Fact]
        public void SessionsLiveTogetherAndDisposeFreesOnce()
        {
            // other uses master key byte 2; same uses the same key as first.
            SRtpSession first = Session(Stream()), other = Session(Stream(2)), same = Session(Stream());
            RtpPacket packet = Rtp(1), copy;
            Assert.Equal(SRtpStatusCode.Ok, first.Protect(ref packet));
            copy = packet;
            // A different key fails the tag check, and the packet is left as it was, so same can
            // still unprotect it.
            Assert.Equal(SRtpStatusCode.AuthenticationFail, other.UnProtect(ref copy));
            Assert.Equal(SRtpStatusCode.Ok, same.UnProtect(ref packet));
            // Disposing first twice must not affect the other two sessions, which still protect
            // afterwards.
            first.Dispose();
            first.Dispose();
            packet = Rtp(2);
            copy = Rtp(2);
            Assert.Equal(SRtpStatusCode.Ok, other.Protect(ref packet));
            Assert.Equal(SRtpStatusCode.Ok, same.Protect(ref copy));
            other.Dispose();
            same.Dispose();
        }

        [Theory]
        [InlineData(false, 1)]
        [InlineData(false, 20)]
        [InlineData(false, -1)]
        [InlineData(true, 1)]
        [InlineData(true, 20)]
        [InlineData(true, -12)]
        [InlineData(true, -1)]
        public void ChangedByteFailsAuthenticationAndReplayIsRefused(bool rtcp, int position)
        {
            using (SRtpSession sender = Session(Stream()), receiver = Session(Stream()))
            {
                byte[] sent = Protect(sender, rtcp), changed = (byte[])sent.Clone();
                // Position 1 is in the header, 20 is in the encrypted payload and -1 is the last
                // tag byte. For RTCP, -12 lands at byte 46 of 58, inside the 4-byte E flag and
                // index field at bytes 44 to 47.
                changed[position < 0 ? sent.Length + position : position] ^= 1;
                byte[] received = changed;
                Assert.Equal(SRtpStatusCode.AuthenticationFail, UnProtect(receiver, rtcp, ref received));
                // A failed check leaves the bytes unchanged.
                Assert.Equal(changed, received);
                received = sent;
                Assert.Equal(SRtpStatusCode.Ok, UnProtect(receiver, rtcp, ref received));
                received = sent;
                // Once the first copy has been accepted, the same packet a second time is a
                // replay.
                Assert.Equal(SRtpStatusCode.ReplayFail, UnProtect(receiver, rtcp, ref received));
                Assert.Equal(sent, received);
            }
        }

        [Fact]
        public void RolloverCounterFollowsTheSequenceAndOldPacketsAreRefused()
        {
            using (SRtpSession sender = Session(Stream()), receiver = Session(Stream()))
            {
                var sent = new Dictionary<int, RtpPacket>();
                // The packets are sent in order: 65400, 65530 to 65535, then 0 to 5 after the
                // wrap, so the sender's rollover counter goes from 0 to 1.
                foreach (int sequence in new[] { 65400 }.Concat(Enumerable.Range(65530, 6)).Concat(Enumerable.Range(0, 6)))
                {
                    RtpPacket packet = Rtp((ushort)sequence);
                    Assert.Equal(SRtpStatusCode.Ok, sender.Protect(ref packet));
                    sent[sequence] = packet;
                }

                // Out of order across the wrap: 0 before 65535, 3 before 2.
                foreach (int sequence in new[] { 65530, 65531, 65532, 65533, 65534, 0, 65535, 1, 3, 2, 4, 5 })
                {
                    // The receiver starts at 65530 and never sees 65400. It has to infer the
                    // rollover counter from each sequence number, taking 0 as after the wrap and
                    // 65535 as the packet before it, and every decryption gives back the original
                    // packet.
                    RtpPacket packet = sent[sequence];
                    Assert.Equal(SRtpStatusCode.Ok, receiver.UnProtect(ref packet));
                    Assert.Equal(Bytes(Rtp((ushort)sequence)), Bytes(packet));
                }

                RtpPacket late = sent[65535], old = sent[65400];
                // 65535 was already accepted, so this is a replay.
                Assert.Equal(SRtpStatusCode.ReplayFail, receiver.UnProtect(ref late));
                // 65400 was never received, but its index is 141 behind the highest one seen,
                // 65541 (rollover counter 1, sequence 5), so it is refused as too old rather than
                // as a repeat.
                Assert.Equal(SRtpStatusCode.ReplayOld, receiver.UnProtect(ref old));
            }
        }

        [Fact]
        public void AesCounterModeGivesTheKeystreamOfRfc3711()
        {
            // RFC 3711 B.2: session key, and salt times 2^16 as the first counter block.
            byte[] keystream = new byte[0xFF02 * 16];
            // 0xFF02 blocks of 16 bytes: the counter's low 16 bits run from 0 to 0xFF01. The
            // checks take the first three blocks and the last three, starting at block 0xFEFF.
            SrtpCipher.CounterMode(Hex("2B7E151628AED2A6ABF7158809CF4F3C"), Hex("F0F1F2F3F4F5F6F7F8F9FAFBFCFD0000"), keystream, 0, keystream.Length);
            Assert.Equal(Hex("E03EAD0935C95E80E166B16DD92B4EB4D23513162B02D0F72A43A2FE4A5F97AB41E95B3BB0A2E8DD477901E4FCA894C0"), keystream.Take(48));
            Assert.Equal(Hex("EC8CDF7398607CB0F2D21675EA9EA1E4362B7C3C6773516318A077D7FC5073AE6A2CC3787889374FBEB4C81B17BA6C44"), keystream.Skip(0xFEFF * 16));
        }

        [Fact]
        public void PacketIsProtectedWithTheSessionKeysOfRfc3711()
        {
            // RFC 3711 B.3: the master key and salt, and the cipher key, cipher salt and (first 160
            // bits of the) auth key derived from them.
            byte[] cipherKey = Hex("C61E7A93744F39EE10734AFE3FF7A087"), salt = Hex("30CBBC08863D8C85D49DB34A9AE1");
            byte[] authKey = Hex("CEE518CD1F5209C74600F8D3EB46D8F445A83CD5");
            // The stream's master key and salt; the session must derive the keys above from them.
            var stream = new SRtpStreamConfiguration { Ssrc = Ssrc, MasterKey = Hex("E1D1A04BBDFB00F95C07463AF37BB78B"), MasterSalt = Hex("0EB2707EA35468358F911A90FB10") };
            using (SRtpSession session = Session(stream))
            {
                // After 65535 comes 1 with a rollover counter of 1: index 0x10001.
                RtpPacket packet = Rtp(0xFFFF);
                // This first packet only moves the sender's counter, so the next packet counts as
                // after the wrap.
                Assert.Equal(SRtpStatusCode.Ok, session.Protect(ref packet));
                packet = Rtp(1);
                // expected starts as the plain packet and is encrypted in place below to become
                // the expected output.
                byte[] expected = Bytes(packet);
                Assert.Equal(SRtpStatusCode.Ok, session.Protect(ref packet));
                byte[] sent = Bytes(packet);

                // The iv: salt times 2^16, XOR SSRC times 2^64, XOR index times 2^16.
                byte[] iv = new byte[16];
                salt.CopyTo(iv, 0);
                // The SSRC lands at bytes 4 to 7 (times 2^64). Index 0x10001 shifted by 16 bits
                // sets bytes 11 and 13.
                for (int i = 0; i < 4; i++)
                    iv[4 + i] ^= expected[8 + i];
                iv[11] ^= 1;
                iv[13] ^= 1;
                // Only the payload, from byte 12 on, is encrypted.
                SrtpCipher.CounterMode(cipherKey, iv, expected, 12, expected.Length - 12);
                Assert.Equal(expected, sent.Take(expected.Length));
                // The tag is HMAC-SHA1 over the encrypted packet followed by the rollover counter,
                // 1, as 4 big-endian bytes, cut to its first 10 bytes.
                using (HMACSHA1 hmac = new HMACSHA1(authKey))
                    Assert.Equal(hmac.ComputeHash(expected.Concat(new byte[] { 0, 0, 0, 1 }).ToArray()).Take(10), sent.Skip(expected.Length));
            }
        }
    }
}
