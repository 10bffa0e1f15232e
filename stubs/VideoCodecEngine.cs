// Stand-in for the native video codec engines (H.263, MPEG-4 Part 2, H.264 software and
// accelerated, H.265, VC-1, VP8 and VP9), which are outside code that these machines lack.
// One plain engine serves every codec and does not compress: a coded frame is the start code
// and header bytes that the project's own Predict reads for that codec (with the frame type),
// then the picture bytes. The decoder checks the header and gives the picture back at the
// configured size. The native structs of every codec share their first field, so the wrappers'
// casts to IBaseVideoEncoder* and IBaseVideoDecoder* work.
using System;
using GarriTor;

namespace Video.Common
{
    public enum NativeCodecOperationStatusType
    {
        OK,
        FatalError,
        NotEnoughMemory,
        InvalidAnalyzeMacroblock,
        InvalidMotionVector,
        InvalidArgument,
        OutOfRangeArgumentViolation,
        SameReferenceViolation,
        UnknownError,
        UnsupportedVideoSizeViolation,
    }

    internal static class StandInVideoEngine
    {
        /// <summary>
        /// The bytes in front of a picture: for H.263 a picture start code whose coding-type bit
        /// is 0x02 of the fifth byte; for H.264 an Annex B slice unit (type 5 IDR, 1 non-IDR); for
        /// H.265 an IDR_W_RADL or TRAIL_R unit; for MPEG-4 a VOP start code whose next byte holds
        /// the coding type in its top two bits; for VC-1 a frame start code; for VP8 and VP9 a
        /// three-byte frame tag whose lowest bit is clear on key frames.
        /// </summary>
        public static byte[] FrameHeader(Codec codec, bool key)
        {
            switch (codec)
            {
                case Codec.H263: return new byte[] { 0, 0, 0x80, 0x02, (byte)(key ? 0x00 : 0x02) };
                case Codec.H264: return new byte[] { 0, 0, 0, 1, (byte)(key ? 0x65 : 0x41) };
                case Codec.H265: return new byte[] { 0, 0, 0, 1, (byte)(key ? 19 << 1 : 1 << 1), 1 };
                case Codec.MPEG4Video: return new byte[] { 0, 0, 1, 0xB6, (byte)(key ? 0x00 : 0x40) };
                case Codec.VC1: return new byte[] { 0, 0, 1, 0x0D, (byte)(key ? 0x00 : 0x01) };
                case Codec.VP8:
                case Codec.VP9: return new byte[] { (byte)(key ? 0x00 : 0x01), 0, 0 };
                default: return null;
            }
        }

        /// <summary>
        /// The codec's set-up units, each carrying the picture size (two bytes each, big-endian):
        /// H.264 SPS and PPS, H.265 VPS, SPS and PPS, the MPEG-4 object-layer header, the VC-1
        /// sequence header. H.263, VP8 and VP9 have none.
        /// </summary>
        public static byte[] ParameterSets(Codec codec, int width, int height)
        {
            byte w1 = (byte)(width >> 8), w0 = (byte)width, h1 = (byte)(height >> 8), h0 = (byte)height;
            switch (codec)
            {
                case Codec.H264: return new byte[] { 0, 0, 0, 1, 0x67, w1, w0, h1, h0, 0, 0, 0, 1, 0x68, 0 };
                case Codec.H265:
                    return new byte[] { 0, 0, 0, 1, 32 << 1, 1, 0, 0, 0, 1, 33 << 1, 1, w1, w0, h1, h0, 0, 0, 0, 1, 34 << 1, 1 };
                case Codec.MPEG4Video: return new byte[] { 0, 0, 1, 0xB0, 1, 0, 0, 1, 0x20, w1, w0, h1, h0 };
                case Codec.VC1: return new byte[] { 0, 0, 1, 0x0F, w1, w0, h1, h0 };
                default: return null;
            }
        }

        /// <summary>
        /// The picture format of a picture of this many bytes: 24-bit RGB, or 4:2:0 YUV (NV12).
        /// </summary>
        public static PictureFormat FormatOf(int count, int width, int height)
        {
            if (count == width * height * 3)
                return PictureFormat.Rgb24;
            if (count == width * height * 3 / 2)
                return PictureFormat.Nv12;
            return PictureFormat.Unknown;
        }

        public static bool StartsWith(OffsetBuffer<byte> data, byte[] prefix)
        {
            if (data.Count < prefix.Length)
                return false;
            for (int i = 0; i < prefix.Length; i++)
                if (data[i] != prefix[i])
                    return false;
            return true;
        }
    }
}

namespace Encoder
{
    using Video.Common;

    public struct IBaseVideoEncoder
    {
        private Codec codec;
        private int width;
        private int height;
        private int keyFrameInterval;
        private long frames;
        private bool lastKey;
        internal bool IntraOnly;

        public NativeCodecOperationStatusType Init(Codec codec, int width, int height, int keyFrameInterval)
        {
            if (StandInVideoEngine.FrameHeader(codec, true) == null)
                return NativeCodecOperationStatusType.InvalidArgument;
            if (width <= 0 || height <= 0 || width % 2 != 0 || height % 2 != 0)
                return NativeCodecOperationStatusType.UnsupportedVideoSizeViolation;
            if (keyFrameInterval < 1)
                return NativeCodecOperationStatusType.OutOfRangeArgumentViolation;
            this.codec = codec;
            this.width = width;
            this.height = height;
            this.keyFrameInterval = keyFrameInterval;
            frames = 0;
            return NativeCodecOperationStatusType.OK;
        }

        /// <summary>
        /// The coded frame, or null before Init or for a picture of another size.
        /// </summary>
        public byte[] Encode(OffsetBuffer<byte> picture)
        {
            if (width == 0 || StandInVideoEngine.FormatOf(picture.Count, width, height) == PictureFormat.Unknown)
                return null;
            lastKey = IntraOnly || frames % keyFrameInterval == 0;
            frames++;
            byte[] header = StandInVideoEngine.FrameHeader(codec, lastKey);
            byte[] frame = new byte[header.Length + picture.Count];
            Buffer.BlockCopy(header, 0, frame, 0, header.Length);
            Buffer.BlockCopy(picture.Array, picture.Offset, frame, header.Length, picture.Count);
            return frame;
        }

        public bool LastFrameIsKey
        {
            get { return lastKey; }
        }

        /// <summary>
        /// The type of the last coded frame in the codec's own terms.
        /// </summary>
        public VideoFrameType LastFrameType
        {
            get
            {
                if (frames == 0)
                    return VideoFrameType.Unknown;
                if (codec == Codec.H263 || codec == Codec.H264)
                    return lastKey ? VideoFrameType.PictureIntraCoded : VideoFrameType.PictureNonIntraCoded;
                return lastKey ? VideoFrameType.I : VideoFrameType.P;
            }
        }

        public byte[] GetDecoderConfigurationInfo()
        {
            return StandInVideoEngine.ParameterSets(codec, width, height);
        }
    }

    public struct H263Encoder
    {
        public IBaseVideoEncoder Base;

        public enum FrameTypes
        {
            Intra,
            Inter,
        }

        /// <summary>
        /// Intra codes every frame as a key frame; Inter codes key frames at the key-frame
        /// interval only.
        /// </summary>
        public void SetFrameType(FrameTypes type)
        {
            Base.IntraOnly = type == FrameTypes.Intra;
        }
    }

    public struct H264Encoder
    {
        public IBaseVideoEncoder Base;
    }

    public struct H264Encoder2
    {
        public IBaseVideoEncoder Base;
    }

    public struct H265EncoderNative
    {
        public IBaseVideoEncoder Base;
    }

    public struct MPEG4Encoder
    {
        public IBaseVideoEncoder Base;
    }

    public struct VP8Encoder
    {
        public IBaseVideoEncoder Base;
    }

    public unsafe struct VC1Encoder
    {
        public IBaseVideoEncoder Base;

        public static VC1Encoder* New()
        {
            return Module1.@new<VC1Encoder>();
        }
    }
}

namespace Decoder
{
    using Video.Common;

    public struct IBaseVideoDecoder
    {
        internal bool HasSequenceParameters;

        /// <summary>
        /// The picture in a coded frame, or null when the frame does not carry this codec's
        /// header or a picture of the given size. H.265 needs its parameter sets first.
        /// </summary>
        public byte[] Decode(Codec codec, OffsetBuffer<byte> frame, int width, int height, out PictureFormat format)
        {
            format = PictureFormat.Unknown;
            byte[] keyHeader = StandInVideoEngine.FrameHeader(codec, true);
            if (keyHeader == null || (codec == Codec.H265 && !HasSequenceParameters))
                return null;
            if (!StandInVideoEngine.StartsWith(frame, keyHeader) && !StandInVideoEngine.StartsWith(frame, StandInVideoEngine.FrameHeader(codec, false)))
                return null;
            int count = frame.Count - keyHeader.Length;
            format = StandInVideoEngine.FormatOf(count, width, height);
            if (format == PictureFormat.Unknown)
                return null;
            byte[] picture = new byte[count];
            Buffer.BlockCopy(frame.Array, frame.Offset + keyHeader.Length, picture, 0, count);
            return picture;
        }
    }

    public struct H263Decoder
    {
        public IBaseVideoDecoder Base;
    }

    public struct H264Decoder
    {
        public IBaseVideoDecoder Base;
    }

    public struct H264Decoder2
    {
        public IBaseVideoDecoder Base;
    }

    public struct MPEG4Decoder
    {
        public IBaseVideoDecoder Base;
    }

    public unsafe struct VC1Decoder
    {
        public IBaseVideoDecoder Base;

        public static VC1Decoder* New()
        {
            return Module1.@new<VC1Decoder>();
        }
    }

    public unsafe struct H265Decoder
    {
        public IBaseVideoDecoder Base;
        public int WppWorkerThreads;

        /// <summary>
        /// Takes one parameter-set unit (without start code); a sequence parameter set (type 33)
        /// readies the decoder.
        /// </summary>
        public void FeedParameterSet(byte* unit, uint size)
        {
            if (size >= 2 && ((unit[0] >> 1) & 0x3F) == 33)
                Base.HasSequenceParameters = true;
        }
    }

    public struct VP8Decoder
    {
        public IBaseVideoDecoder Base;
        public Codec Codec;
    }
}
