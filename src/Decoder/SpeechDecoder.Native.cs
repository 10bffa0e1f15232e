using System;
using System.Runtime.InteropServices;
using GarriTor;
using NAudio.Codecs;

namespace Decoder
{
    /// <summary>
    /// The native speech decoder: the codec chosen by SetCodec, the stream type (RTP packets lose
    /// their header before decoding) and the settings; Decode gives 16-bit samples.
    /// </summary>
    public unsafe struct SpeechDecoder
    {
        public enum CodecTypes
        {
            None,
            DVI,
            DUMIX,
            DUMIX2,
            IMTV,
            YAMAHA,
            G722,
            PCM_Float,
            AMR,
            AMR_WB,
            G729_,
            G729mem,
            G726_32_8khz,
            G726_32_16khz,
            G726_32K_RTP,
            G711_64_Wideband,
        }

        public CodecTypes speechDecodercodecType;
        public GarriTor.Decoder.SpeechDecoderCodecSpecificValue speechDecoderCodecSpecificType;
        public SpeechStreamType speechDecoderStreamType;
        public uint speechDecoderInBufferMaxLen;
        public uint bitrate;
        private bool initialized;
        private ImaAdpcmDecoder adpcm;
        /// <summary>GCHandle to NAudio's G722CodecState while G.722 is initialised.</summary>
        private IntPtr g722State;

        public static SpeechDecoder* New()
        {
            return Module1.@new<SpeechDecoder>();
        }

        public static void Delete(SpeechDecoder* decoder)
        {
            Module1.delete(decoder);
        }

        /// <summary>
        /// Starts the chosen codec: G.711 and 32-bit float at once, G.722 at 64, 56 or 48 kbit/s
        /// (the bitrate), IMA/DVI ADPCM from a zero state; AMR, AMR-WB, G.729, G.726, G.711.1
        /// and None fail.
        /// </summary>
        public bool Init()
        {
            Dispose();
            adpcm.SetState(0, 0);
            switch (speechDecodercodecType)
            {
                case CodecTypes.G722:
                    if (bitrate != 64000 && bitrate != 56000 && bitrate != 48000)
                        return false;
                    g722State = GCHandle.ToIntPtr(GCHandle.Alloc(new G722CodecState((int)bitrate, G722Flags.None)));
                    break;
                case CodecTypes.None: return false;
                case CodecTypes.AMR: return AmrDecoder.Init();
                case CodecTypes.AMR_WB: return AmrWbDecoder.Init();
                case CodecTypes.G729_:
                case CodecTypes.G729mem: return G729Decoder.Init();
                case CodecTypes.G726_32_8khz:
                case CodecTypes.G726_32_16khz:
                case CodecTypes.G726_32K_RTP: return G726Decoder.Init();
                case CodecTypes.G711_64_Wideband: return G7111Decoder.Init();
            }
            initialized = true;
            return true;
        }

        public void Dispose()
        {
            if (g722State != IntPtr.Zero)
            {
                GCHandle.FromIntPtr(g722State).Free();
                g722State = IntPtr.Zero;
            }
            initialized = false;
        }

        /// <summary>
        /// The most samples that length input bytes can give.
        /// </summary>
        public int OutputLength(uint length)
        {
            switch (speechDecodercodecType)
            {
                case CodecTypes.IMTV:
                case CodecTypes.YAMAHA: return (int)length;
                case CodecTypes.PCM_Float: return (int)(length / sizeof(float));
                default: return (int)length * 2;
            }
        }

        /// <summary>
        /// Decodes one input buffer into output (room for OutputLength samples); returns the number
        /// of samples, or -1 before a successful Init, for input over the maximum length or for an
        /// RTP packet shorter than its header. DVI packets start with the DVI4 state header
        /// (predicted value, big-endian; step index; a reserved byte); the other ADPCM streams
        /// carry their state from one call to the next.
        /// </summary>
        public int Decode(byte* input, uint length, short* output)
        {
            if (!initialized || (speechDecoderInBufferMaxLen != 0 && length > speechDecoderInBufferMaxLen))
                return -1;
            if (speechDecoderStreamType == SpeechStreamType.RTP)
            {
                // 12 bytes, the CSRCs, an extension if the X bit is set; padding at the end if P is.
                uint header = 12 + 4u * (uint)(length > 0 ? input[0] & 0x0F : 0);
                if (length >= header + 4 && (input[0] & 0x10) != 0)
                    header += 4 + 4u * (uint)((input[header + 2] << 8) | input[header + 3]);
                uint padding = length >= header && (input[0] & 0x20) != 0 ? input[length - 1] : 0u;
                if (length < header + padding)
                    return -1;
                input += header;
                length -= header + padding;
            }
            switch (speechDecodercodecType)
            {
                case CodecTypes.IMTV:
                    for (uint i = 0; i < length; i++)
                        output[i] = ALawDecoder.ALawToLinearSample(input[i]);
                    return (int)length;
                case CodecTypes.YAMAHA:
                    for (uint i = 0; i < length; i++)
                        output[i] = MuLawDecoder.MuLawToLinearSample(input[i]);
                    return (int)length;
                case CodecTypes.PCM_Float:
                    for (uint i = 0; i < length / sizeof(float); i++)
                    {
                        float value = *(float*)(input + sizeof(float) * i);
                        output[i] = (short)(Math.Max(-1f, Math.Min(1f, value)) * short.MaxValue);
                    }
                    return (int)(length / sizeof(float));
                case CodecTypes.G722:
                    byte[] data = new byte[length];
                    short[] samples = new short[length * 2];
                    Marshal.Copy((IntPtr)input, data, 0, (int)length);
                    int count = new G722Codec().Decode((G722CodecState)GCHandle.FromIntPtr(g722State).Target, samples, data, (int)length);
                    Marshal.Copy(samples, 0, (IntPtr)output, count);
                    return count;
                case CodecTypes.DVI:
                    if (length < 4)
                        return -1;
                    adpcm.SetState((short)((input[0] << 8) | input[1]), input[2]);
                    return adpcm.Decode(input + 4, length - 4, output);
                default:
                    return adpcm.Decode(input, length, output);
            }
        }
    }
}

namespace GarriTor.Decoder
{
    public partial class SpeechDecoder
    {
        /// <summary>
        /// Decodes count bytes of data from offset into 16-bit little-endian PCM; null when the
        /// native decoder gives no samples.
        /// </summary>
        public virtual unsafe byte[] Decode(byte[] data, int offset, int count)
        {
            if (decoder == null || data == null || count <= 0)
                return null;
            short[] samples = new short[decoder->OutputLength((uint)count)];
            int written;
            fixed (byte* input = &data[offset])
            fixed (short* output = samples)
            {
                written = decoder->Decode(input, (uint)count, output);
            }
            if (written <= 0)
                return null;
            byte[] pcm = new byte[written * 2];
            Buffer.BlockCopy(samples, 0, pcm, 0, pcm.Length);
            return pcm;
        }
    }
}
