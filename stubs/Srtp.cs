// Replacement for libsrtp, the SRTP library, which is outside code that these machines lack.
// It does the real work of RFC 3711 for the one suite the wrapper asks for, AES-CM-128 with
// HMAC-SHA1-80: AES-128 in counter mode (.NET's Aes in ECB mode encrypts the counter blocks),
// HMAC-SHA1 tags cut to 80 bits, the session key derivation (key derivation rate 0), the
// rollover counter with index estimation, a 64-packet replay window, and the SRTCP index with
// the E flag. A context keeps its streams, by SSRC, in a managed table held by a GCHandle.
// Status codes are numbered as libsrtp numbers them.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

/// <summary>
/// libsrtp's status codes (those returned here).
/// </summary>
internal enum srtp_err_status_t
{
    srtp_err_status_ok = 0,
    srtp_err_status_bad_param = 2,
    srtp_err_status_auth_fail = 7,
    srtp_err_status_replay_fail = 9,
    srtp_err_status_replay_old = 10,
    srtp_err_status_no_ctx = 13,
    srtp_err_status_key_expired = 15,
}

/// <summary>
/// An SRTP session: its streams by SSRC.
/// </summary>
public struct srtp_ctx_t_
{
    internal IntPtr streams;

    internal Dictionary<uint, SrtpStream> Streams
    {
        get { return (Dictionary<uint, SrtpStream>)GCHandle.FromIntPtr(streams).Target; }
    }
}

/// <summary>
/// What a stream is made from: its SSRC, and 30 key bytes, the master key (16) then the master
/// salt (14).
/// </summary>
public unsafe struct srtp_policy_t
{
    public uint ssrc;

    public byte* key;
}

/// <summary>
/// AES-CM (RFC 3711 4.1.1) and the key derivation (4.3).
/// </summary>
internal static class SrtpCipher
{
    /// <summary>
    /// XORs count bytes of data with the keystream of key from the 16-byte iv: block j is the AES
    /// encryption of iv with j added to its last 16 bits.
    /// </summary>
    public static void CounterMode(byte[] key, byte[] iv, byte[] data, int offset, int count)
    {
        int blocks = (count + 15) / 16;
        byte[] counters = new byte[blocks * 16], keystream = new byte[blocks * 16];
        int low = iv[14] << 8 | iv[15];
        for (int j = 0; j < blocks; j++)
        {
            Buffer.BlockCopy(iv, 0, counters, 16 * j, 14);
            counters[16 * j + 14] = (byte)((low + j) >> 8);
            counters[16 * j + 15] = (byte)(low + j);
        }

        using (Aes aes = Aes.Create())
        {
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            using (ICryptoTransform encryptor = aes.CreateEncryptor(key, new byte[16]))
                encryptor.TransformBlock(counters, 0, counters.Length, keystream, 0);
        }

        for (int i = 0; i < count; i++)
            data[offset + i] ^= keystream[i];
    }

    /// <summary>
    /// The session key of this label: the keystream of the master key from the master salt with
    /// the label XORed into its eighth byte (the key id, label then a zero index) times 2^16.
    /// </summary>
    public static byte[] Derive(byte[] masterKey, byte[] masterSalt, int label, int length)
    {
        byte[] iv = new byte[16], key = new byte[length];
        Buffer.BlockCopy(masterSalt, 0, iv, 0, 14);
        iv[7] ^= (byte)label;
        CounterMode(masterKey, iv, key, 0, length);
        return key;
    }
}

/// <summary>
/// The session keys of SRTP (labels 0, 1, 2) or SRTCP (3, 4, 5).
/// </summary>
internal sealed class SrtpKeys
{
    private readonly byte[] cipherKey, authKey, salt;

    public SrtpKeys(byte[] masterKey, byte[] masterSalt, int firstLabel)
    {
        cipherKey = SrtpCipher.Derive(masterKey, masterSalt, firstLabel, 16);
        authKey = SrtpCipher.Derive(masterKey, masterSalt, firstLabel + 1, 20);
        salt = SrtpCipher.Derive(masterKey, masterSalt, firstLabel + 2, 14);
    }

    /// <summary>
    /// Encrypts or decrypts: the iv is the salt times 2^16, XOR the SSRC times 2^64, XOR the
    /// packet index times 2^16.
    /// </summary>
    public void Crypt(byte[] data, int offset, int count, uint ssrc, ulong index)
    {
        byte[] iv = new byte[16];
        Buffer.BlockCopy(salt, 0, iv, 0, 14);
        for (int i = 0; i < 4; i++)
            iv[4 + i] ^= (byte)(ssrc >> (24 - 8 * i));
        for (int i = 0; i < 6; i++)
            iv[8 + i] ^= (byte)(index >> (40 - 8 * i));
        SrtpCipher.CounterMode(cipherKey, iv, data, offset, count);
    }

    /// <summary>
    /// The 80-bit tag of the first count bytes.
    /// </summary>
    public byte[] Tag(byte[] data, int count)
    {
        byte[] tag = new byte[Module1.SrtpTagLength];
        using (HMACSHA1 hmac = new HMACSHA1(authKey))
            Buffer.BlockCopy(hmac.ComputeHash(data, 0, count), 0, tag, 0, Module1.SrtpTagLength);
        return tag;
    }
}

/// <summary>
/// The highest packet index of a stream so far, and which of the 63 before it were seen
/// (RFC 3711 3.3.2).
/// </summary>
internal sealed class SrtpReplayWindow
{
    private bool started;

    private ulong highest;

    /// <summary>
    /// Bit n is set when index highest - n was seen.
    /// </summary>
    private ulong seen;

    /// <summary>
    /// The index of an RTP sequence number (RFC 3711 3.3.1): the rollover counter of the highest
    /// index, one less for a number far above the highest one's, one more for one far below.
    /// </summary>
    public ulong Estimate(ushort sequence)
    {
        if (!started)
            return sequence;
        ulong roc = highest >> 16;
        int last = (int)(highest & 0xFFFF);
        if (last < 32768)
        {
            if (sequence - last > 32768 && roc > 0)
                roc--;
        }
        else if (last - 32768 > sequence)
        {
            roc++;
        }

        return roc << 16 | sequence;
    }

    public srtp_err_status_t Check(ulong index)
    {
        if (!started || index > highest)
            return srtp_err_status_t.srtp_err_status_ok;
        if (highest - index >= 64)
            return srtp_err_status_t.srtp_err_status_replay_old;
        return (seen >> (int)(highest - index) & 1) != 0 ? srtp_err_status_t.srtp_err_status_replay_fail : srtp_err_status_t.srtp_err_status_ok;
    }

    public void Add(ulong index)
    {
        if (started && index <= highest)
        {
            seen |= 1UL << (int)(highest - index);
            return;
        }

        ulong ahead = started ? index - highest : 64;
        seen = (ahead >= 64 ? 0 : seen << (int)ahead) | 1;
        highest = index;
        started = true;
    }
}

/// <summary>
/// One stream: its keys and counters for SRTP and SRTCP.
/// </summary>
internal sealed class SrtpStream
{
    public readonly SrtpKeys Rtp, Rtcp;

    public readonly SrtpReplayWindow RtpWindow = new SrtpReplayWindow(), RtcpWindow = new SrtpReplayWindow();

    /// <summary>
    /// The SRTCP index of the next packet sent.
    /// </summary>
    public uint RtcpIndex;

    public SrtpStream(byte[] masterKey, byte[] masterSalt)
    {
        Rtp = new SrtpKeys(masterKey, masterSalt, 0);
        Rtcp = new SrtpKeys(masterKey, masterSalt, 3);
    }
}

internal partial class Module1
{
    internal const int SrtpTagLength = 10;

    internal static srtp_err_status_t srtp_init()
    {
        return srtp_err_status_t.srtp_err_status_ok;
    }

    /// <summary>
    /// Makes a session, with the policy's stream when there is a policy.
    /// </summary>
    internal static unsafe srtp_err_status_t srtp_create(srtp_ctx_t_** session, srtp_policy_t* policy)
    {
        if (session == null)
            return srtp_err_status_t.srtp_err_status_bad_param;
        srtp_ctx_t_* context = @new<srtp_ctx_t_>();
        context->streams = GCHandle.ToIntPtr(GCHandle.Alloc(new Dictionary<uint, SrtpStream>()));
        srtp_err_status_t status = policy == null ? srtp_err_status_t.srtp_err_status_ok : srtp_add_stream(context, policy);
        if (status != srtp_err_status_t.srtp_err_status_ok)
        {
            srtp_dealloc(context);
            context = null;
        }

        *session = context;
        return status;
    }

    internal static unsafe srtp_err_status_t srtp_dealloc(srtp_ctx_t_* session)
    {
        if (session == null)
            return srtp_err_status_t.srtp_err_status_bad_param;
        GCHandle.FromIntPtr(session->streams).Free();
        delete(session);
        return srtp_err_status_t.srtp_err_status_ok;
    }

    internal static unsafe srtp_err_status_t srtp_add_stream(srtp_ctx_t_* session, srtp_policy_t* policy)
    {
        if (session == null || policy == null || policy->key == null || session->Streams.ContainsKey(policy->ssrc))
            return srtp_err_status_t.srtp_err_status_bad_param;
        byte[] masterKey = new byte[16], masterSalt = new byte[14];
        Marshal.Copy((IntPtr)policy->key, masterKey, 0, 16);
        Marshal.Copy((IntPtr)(policy->key + 16), masterSalt, 0, 14);
        session->Streams.Add(policy->ssrc, new SrtpStream(masterKey, masterSalt));
        return srtp_err_status_t.srtp_err_status_ok;
    }

    internal static unsafe srtp_err_status_t srtp_remove_stream(srtp_ctx_t_* session, uint ssrc)
    {
        if (session == null)
            return srtp_err_status_t.srtp_err_status_bad_param;
        return session->Streams.Remove(ssrc) ? srtp_err_status_t.srtp_err_status_ok : srtp_err_status_t.srtp_err_status_no_ctx;
    }

    /// <summary>
    /// Encrypts the payload of the RTP packet in place and appends the tag; the buffer must have
    /// room for it.
    /// </summary>
    internal static unsafe srtp_err_status_t srtp_protect(srtp_ctx_t_* ctx, void* rtp_hdr, int* len_ptr)
    {
        int length = *len_ptr;
        byte[] packet = SrtpRead(rtp_hdr, length, SrtpTagLength);
        int header = SrtpRtpHeaderLength(packet, length);
        if (ctx == null || header < 0)
            return srtp_err_status_t.srtp_err_status_bad_param;
        uint ssrc = SrtpWord(packet, 8);
        SrtpStream stream;
        if (!ctx->Streams.TryGetValue(ssrc, out stream))
            return srtp_err_status_t.srtp_err_status_no_ctx;

        // The sender estimates the index from its own last one, so the rollover counter steps
        // up when the sequence number wraps, and it sends no index twice.
        ulong index = stream.RtpWindow.Estimate((ushort)(packet[2] << 8 | packet[3]));
        srtp_err_status_t status = stream.RtpWindow.Check(index);
        if (status != srtp_err_status_t.srtp_err_status_ok)
            return status;
        stream.RtpWindow.Add(index);

        stream.Rtp.Crypt(packet, header, length - header, ssrc, index);
        SrtpSetWord(packet, length, (uint)(index >> 16));
        Buffer.BlockCopy(stream.Rtp.Tag(packet, length + 4), 0, packet, length, SrtpTagLength);
        Marshal.Copy(packet, 0, (IntPtr)rtp_hdr, length + SrtpTagLength);
        *len_ptr = length + SrtpTagLength;
        return srtp_err_status_t.srtp_err_status_ok;
    }

    /// <summary>
    /// Checks the index and the tag of the SRTP packet, then decrypts it in place and drops the
    /// tag. On failure the buffer is left as it was.
    /// </summary>
    internal static unsafe srtp_err_status_t srtp_unprotect(srtp_ctx_t_* ctx, void* srtp_hdr, int* len_ptr)
    {
        int length = *len_ptr - SrtpTagLength;
        byte[] packet = SrtpRead(srtp_hdr, *len_ptr, 0);
        int header = SrtpRtpHeaderLength(packet, length);
        if (ctx == null || header < 0)
            return srtp_err_status_t.srtp_err_status_bad_param;
        uint ssrc = SrtpWord(packet, 8);
        SrtpStream stream;
        if (!ctx->Streams.TryGetValue(ssrc, out stream))
            return srtp_err_status_t.srtp_err_status_no_ctx;

        ulong index = stream.RtpWindow.Estimate((ushort)(packet[2] << 8 | packet[3]));
        srtp_err_status_t status = stream.RtpWindow.Check(index);
        if (status != srtp_err_status_t.srtp_err_status_ok)
            return status;

        // The tag covers the packet and the estimated rollover counter, which takes the tag's
        // place in this copy.
        byte[] tag = new byte[SrtpTagLength];
        Buffer.BlockCopy(packet, length, tag, 0, SrtpTagLength);
        SrtpSetWord(packet, length, (uint)(index >> 16));
        if (!SrtpSameTag(tag, stream.Rtp.Tag(packet, length + 4)))
            return srtp_err_status_t.srtp_err_status_auth_fail;

        stream.Rtp.Crypt(packet, header, length - header, ssrc, index);
        stream.RtpWindow.Add(index);
        Marshal.Copy(packet, 0, (IntPtr)srtp_hdr, length);
        *len_ptr = length;
        return srtp_err_status_t.srtp_err_status_ok;
    }

    /// <summary>
    /// Encrypts all of the compound packet but its first eight bytes, then appends the E flag with
    /// the SRTCP index, and the tag; the buffer must have room for them.
    /// </summary>
    internal static unsafe srtp_err_status_t srtp_protect_rtcp(srtp_ctx_t_* ctx, void* rtcp_hdr, int* pkt_octet_len)
    {
        int length = *pkt_octet_len;
        if (ctx == null || length < 8)
            return srtp_err_status_t.srtp_err_status_bad_param;
        byte[] packet = SrtpRead(rtcp_hdr, length, 4 + SrtpTagLength);
        uint ssrc = SrtpWord(packet, 4);
        SrtpStream stream;
        if (!ctx->Streams.TryGetValue(ssrc, out stream))
            return srtp_err_status_t.srtp_err_status_no_ctx;
        if (stream.RtcpIndex > 0x7FFFFFFF)
            return srtp_err_status_t.srtp_err_status_key_expired;

        uint index = stream.RtcpIndex++;
        stream.Rtcp.Crypt(packet, 8, length - 8, ssrc, index);
        SrtpSetWord(packet, length, 0x80000000 | index);
        Buffer.BlockCopy(stream.Rtcp.Tag(packet, length + 4), 0, packet, length + 4, SrtpTagLength);
        Marshal.Copy(packet, 0, (IntPtr)rtcp_hdr, packet.Length);
        *pkt_octet_len = packet.Length;
        return srtp_err_status_t.srtp_err_status_ok;
    }

    /// <summary>
    /// Checks the SRTCP index and the tag, then decrypts the packet in place when its E flag is
    /// set and drops the trailer. On failure the buffer is left as it was.
    /// </summary>
    internal static unsafe srtp_err_status_t srtp_unprotect_rtcp(srtp_ctx_t_* ctx, void* srtcp_hdr, int* pkt_octet_len)
    {
        int length = *pkt_octet_len - 4 - SrtpTagLength;
        if (ctx == null || length < 8)
            return srtp_err_status_t.srtp_err_status_bad_param;
        byte[] packet = SrtpRead(srtcp_hdr, *pkt_octet_len, 0);
        uint ssrc = SrtpWord(packet, 4);
        SrtpStream stream;
        if (!ctx->Streams.TryGetValue(ssrc, out stream))
            return srtp_err_status_t.srtp_err_status_no_ctx;

        uint word = SrtpWord(packet, length);
        uint index = word & 0x7FFFFFFF;
        srtp_err_status_t status = stream.RtcpWindow.Check(index);
        if (status != srtp_err_status_t.srtp_err_status_ok)
            return status;
        byte[] tag = new byte[SrtpTagLength];
        Buffer.BlockCopy(packet, length + 4, tag, 0, SrtpTagLength);
        if (!SrtpSameTag(tag, stream.Rtcp.Tag(packet, length + 4)))
            return srtp_err_status_t.srtp_err_status_auth_fail;

        if ((word & 0x80000000) != 0)
            stream.Rtcp.Crypt(packet, 8, length - 8, ssrc, index);
        stream.RtcpWindow.Add(index);
        Marshal.Copy(packet, 0, (IntPtr)srtcp_hdr, length);
        *pkt_octet_len = length;
        return srtp_err_status_t.srtp_err_status_ok;
    }

    /// <summary>
    /// The packet's bytes, with room after them.
    /// </summary>
    private static unsafe byte[] SrtpRead(void* packet, int length, int room)
    {
        byte[] data = new byte[Math.Max(length, 0) + room];
        if (length > 0)
            Marshal.Copy((IntPtr)packet, data, 0, length);
        return data;
    }

    /// <summary>
    /// The length of the RTP header with its CSRC list and extension, or -1 when the first length
    /// bytes hold no whole header.
    /// </summary>
    private static int SrtpRtpHeaderLength(byte[] packet, int length)
    {
        if (length < 12)
            return -1;
        int header = 12 + 4 * (packet[0] & 0x0F);
        if ((packet[0] & 0x10) != 0)
            header = header + 4 > length ? -1 : header + 4 + 4 * (packet[header + 2] << 8 | packet[header + 3]);
        return header <= length ? header : -1;
    }

    private static uint SrtpWord(byte[] data, int offset)
    {
        return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
    }

    private static void SrtpSetWord(byte[] data, int offset, uint value)
    {
        for (int i = 0; i < 4; i++)
            data[offset + i] = (byte)(value >> (24 - 8 * i));
    }

    private static bool SrtpSameTag(byte[] received, byte[] computed)
    {
        int difference = 0;
        for (int i = 0; i < SrtpTagLength; i++)
            difference |= received[i] ^ computed[i];
        return difference == 0;
    }
}
