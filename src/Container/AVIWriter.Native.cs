using System;
using System.IO;
using System.Runtime.InteropServices;
using GarriTor;
using static Reader.AVIReader;

namespace Writer
{
    /// <summary>
    /// One stream of the file being written, found by its track number: its format and what was
    /// written to it. Ended once its track is unmapped.
    /// </summary>
    public unsafe struct AVITrackInfo
    {
        public AVITrackInfo* Next;
        public uint TrackNumber;
        public int StreamIndex;
        public bool Audio, Ended;
        /// <summary>The compression fourcc of a video stream, the wave format tag of an audio stream.</summary>
        public uint Handler;
        public int Width, Height;
        public int SampleRate, Channels, BitsPerSample;
        public uint Scale, Rate, SampleSize;
        public uint Frames, Bytes, MaxChunk;

        public uint Length => Audio && SampleSize != 0 ? Bytes / SampleSize : Frames;

        public uint FormatSize => Audio ? 18u : 40u;
    }

    /// <summary>
    /// Writes a RIFF AVI file: hdrl (avih, one strl with strh and strf per stream), movi with the
    /// frames as written, and idx1 with their key-frame flags. The headers are written before the
    /// first frame and again with the final counts at the end. The file and the gathered index
    /// are kept through GCHandles to their BinaryWriters.
    /// </summary>
    public unsafe struct AVICapsule
    {
        private long file;
        private long index;
        private AVITrackInfo* tracks;
        private int trackCount;
        private long movi;

        private static BinaryWriter Target(long handle)
        {
            return (BinaryWriter)GCHandle.FromIntPtr((IntPtr)handle).Target;
        }

        /// <summary>
        /// The wave format tag of an audio codec; 0 for the others, which are video.
        /// </summary>
        private static uint WaveFormatTag(Codec codec)
        {
            switch (codec)
            {
                case Codec.PCM: return 1;
                case Codec.PCM_Float: return 3;
                case Codec.PCMA: case Codec.PCM1A: return 6;
                case Codec.PCMU: return 7;
                case Codec.MP3: case Codec.MP3WAY: return 0x55;
                case Codec.WMA: return 0x161;
                default: return 0;
            }
        }

        /// <summary>
        /// The compression fourcc of a video codec; 0 (uncompressed) for the others.
        /// </summary>
        private static uint VideoFourCC(Codec codec)
        {
            switch (codec)
            {
                case Codec.H263: return FourCC("H263");
                case Codec.H264: return FourCC("H264");
                case Codec.H265: return FourCC("HEVC");
                case Codec.MPEG4Video: return FourCC("FMP4");
                case Codec.VP8: return FourCC("VP80");
                case Codec.VP9: return FourCC("VP90");
                case Codec.MPEG1Video: return FourCC("mpg1");
                case Codec.MPEG2Video: return FourCC("mpg2");
                case Codec.VC1: return FourCC("WVC1");
                case Codec.CODEC_WMV3: return FourCC("WMV3");
                case Codec.JPEG: return FourCC("MJPG");
                default: return 0;
            }
        }

        public AVICapsule* writer_avi_init()
        {
            file = index = movi = 0;
            tracks = null;
            trackCount = 0;
            fixed (AVICapsule* self = &this)
                return self;
        }

        /// <summary>
        /// Creates the file; false if it cannot be created or one is open already.
        /// </summary>
        public bool writer_avi_open(string filename)
        {
            if (file != 0)
                return false;
            FileStream stream;
            try
            {
                stream = File.Create(filename);
            }
            catch (IOException)
            {
                return false;
            }
            file = (long)GCHandle.ToIntPtr(GCHandle.Alloc(new BinaryWriter(stream)));
            index = (long)GCHandle.ToIntPtr(GCHandle.Alloc(new BinaryWriter(new MemoryStream())));
            return true;
        }

        /// <summary>
        /// Adds a stream for the track, after those added before: audio for a codec with a wave
        /// format tag, whose blocks hold one sample of every channel (MP3: one whole frame of
        /// 1152 samples, 576 below 32 kHz, a chunk), else video at the track's frame rate. Null
        /// before the file is open, once frames are written, or for a track number added already.
        /// </summary>
        public AVITrackInfo* writer_avi_add_track(TrackInfo track)
        {
            if (file == 0 || movi != 0 || trackCount == 100 || writer_avi_map_track((uint)track.TrackNumber) != null)
                return null;
            AVITrackInfo* t = Module1.@new<AVITrackInfo>();
            t->TrackNumber = (uint)track.TrackNumber;
            t->StreamIndex = trackCount++;
            t->Handler = WaveFormatTag(track.Codec);
            t->Audio = t->Handler != 0;
            if (t->Audio)
            {
                t->SampleRate = track.SampleRate;
                t->Channels = track.Channels;
                t->BitsPerSample = track.BitsPerSample;
                if (t->Handler == 0x55)
                {
                    t->Scale = track.SampleRate >= 32000 ? 1152u : 576u;
                    t->Rate = (uint)track.SampleRate;
                }
                else
                {
                    t->SampleSize = t->Scale = (uint)Math.Max(1, track.Channels * track.BitsPerSample / 8);
                    t->Rate = (uint)track.SampleRate * t->Scale;
                }
            }
            else
            {
                t->Handler = VideoFourCC(track.Codec);
                t->Width = track.Width;
                t->Height = track.Height;
                t->Scale = 1000;
                t->Rate = (uint)Math.Round(track.FrameRate * 1000);
            }
            if (tracks == null)
                tracks = t;
            else
            {
                AVITrackInfo* last = tracks;
                while (last->Next != null)
                    last = last->Next;
                last->Next = t;
            }
            return t;
        }

        /// <summary>
        /// The stream of the track number; null if there is none or it has ended.
        /// </summary>
        public AVITrackInfo* writer_avi_map_track(uint trackNumber)
        {
            AVITrackInfo* t = tracks;
            while (t != null && t->TrackNumber != trackNumber)
                t = t->Next;
            return t == null || t->Ended ? null : t;
        }

        public void writer_avi_unmap_track(AVITrackInfo* track)
        {
            track->Ended = true;
        }

        /// <summary>
        /// Appends the frame to movi as chunk "NNdc" (video) or "NNwb" (audio), NN the stream
        /// index, and its entry to the index.
        /// </summary>
        public bool writer_avi_write(AVITrackInfo* track, byte* data, uint size, bool key)
        {
            BinaryWriter w = Target(file);
            if (movi == 0)
                WriteHeaders(w, 0, 0);
            uint ckid = FourCC(track->StreamIndex.ToString("D2") + (track->Audio ? "wb" : "dc"));
            BinaryWriter idx = Target(index);
            idx.Write(ckid);
            idx.Write(key ? 0x10u : 0u);
            idx.Write((uint)(w.BaseStream.Position - movi));
            idx.Write(size);
            byte[] bytes = new byte[size + (size & 1)];
            Marshal.Copy((IntPtr)data, bytes, 0, (int)size);
            w.Write(ckid);
            w.Write(size);
            w.Write(bytes);
            track->Frames++;
            track->Bytes += size;
            track->MaxChunk = Math.Max(track->MaxChunk, size);
            return true;
        }

        /// <summary>
        /// Writes RIFF, hdrl and the movi list header from the start of the file. The first video
        /// stream gives avih its frame time, frame count and size.
        /// </summary>
        private void WriteHeaders(BinaryWriter w, long riffSize, long moviSize)
        {
            AVITrackInfo* video = tracks;
            while (video != null && video->Audio)
                video = video->Next;
            uint strls = 0;
            for (AVITrackInfo* t = tracks; t != null; t = t->Next)
                strls += 8 + 76 + t->FormatSize;
            w.BaseStream.Position = 0;
            w.Write(FourCC("RIFF"));
            w.Write((uint)riffSize);
            w.Write(FourCC("AVI "));
            w.Write(FourCC("LIST"));
            w.Write(4 + 64 + strls);
            w.Write(FourCC("hdrl"));
            w.Write(FourCC("avih"));
            w.Write(56u);
            w.Write(video == null || video->Rate == 0 ? 0u : (uint)Math.Round(1000000.0 * video->Scale / video->Rate));
            w.Write(0L);
            w.Write(0x10u); // AVIF_HASINDEX
            w.Write(video == null ? 0u : video->Frames);
            w.Write(0u);
            w.Write((uint)trackCount);
            w.Write(0u);
            w.Write(video == null ? 0 : video->Width);
            w.Write(video == null ? 0 : video->Height);
            w.Write(new byte[16]);
            for (AVITrackInfo* t = tracks; t != null; t = t->Next)
            {
                w.Write(FourCC("LIST"));
                w.Write(76 + t->FormatSize);
                w.Write(FourCC("strl"));
                w.Write(FourCC("strh"));
                w.Write(56u);
                w.Write(FourCC(t->Audio ? "auds" : "vids"));
                w.Write(t->Audio ? 0u : t->Handler);
                w.Write(new byte[12]); // flags, priority and language, initial frames
                w.Write(t->Scale);
                w.Write(t->Rate);
                w.Write(0u);
                w.Write(t->Length);
                w.Write(t->MaxChunk);
                w.Write(uint.MaxValue);
                w.Write(t->SampleSize);
                w.Write(0);
                w.Write((short)t->Width);
                w.Write((short)t->Height);
                w.Write(FourCC("strf"));
                w.Write(t->FormatSize);
                if (t->Audio)
                {
                    w.Write((ushort)t->Handler);
                    w.Write((ushort)t->Channels);
                    w.Write(t->SampleRate);
                    // Bytes a second: Rate for blocks of samples, else from the frames written.
                    w.Write(t->SampleSize != 0 ? t->Rate : t->Frames == 0 ? 0u : (uint)((ulong)t->Bytes * t->Rate / ((ulong)t->Frames * t->Scale)));
                    w.Write((ushort)t->Scale);
                    w.Write((ushort)t->BitsPerSample);
                    w.Write((ushort)0);
                }
                else
                {
                    w.Write(t->FormatSize);
                    w.Write(t->Width);
                    w.Write(t->Height);
                    w.Write((ushort)1);
                    w.Write((ushort)24);
                    w.Write(t->Handler);
                    w.Write(t->Width * t->Height * 3);
                    w.Write(new byte[16]);
                }
            }
            w.Write(FourCC("LIST"));
            w.Write((uint)moviSize);
            w.Write(FourCC("movi"));
            movi = w.BaseStream.Position - 4;
        }

        /// <summary>
        /// Finishes the file: appends idx1, writes the headers again with the counts and sizes,
        /// and closes it.
        /// </summary>
        public void writer_avi_end()
        {
            if (file != 0)
            {
                BinaryWriter w = Target(file);
                if (movi == 0)
                    WriteHeaders(w, 0, 0);
                long moviEnd = w.BaseStream.Length;
                MemoryStream idx = (MemoryStream)Target(index).BaseStream;
                w.BaseStream.Position = moviEnd;
                w.Write(FourCC("idx1"));
                w.Write((uint)idx.Length);
                idx.WriteTo(w.BaseStream);
                WriteHeaders(w, w.BaseStream.Length - 8, moviEnd - movi);
                w.Dispose();
                GCHandle.FromIntPtr((IntPtr)file).Free();
                GCHandle.FromIntPtr((IntPtr)index).Free();
                file = index = movi = 0;
            }
            while (tracks != null)
            {
                AVITrackInfo* next = tracks->Next;
                Module1.delete(tracks);
                tracks = next;
            }
            trackCount = 0;
        }
    }
}

namespace GarriTor.Container
{
    public interface IWriter : IDisposable
    {
        bool WriteTrack(TrackInfo track, MediaBuffer<byte> inputBuffer);

        void EndTrack(TrackInfo track);

        bool Init(System.IO.Stream inputStream);
    }
}
