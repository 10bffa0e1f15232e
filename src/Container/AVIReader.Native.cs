using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using GarriTor;
using GarriTor.Helpers;

namespace Reader
{
    /// <summary>
    /// One stream of an AVI file: its kind and format from strh and strf, and its frames from
    /// idx1 (Entries, Count) with the next one to read (Current).
    /// </summary>
    public unsafe struct StreamTrackInfo
    {
        public enum StreamTrackType
        {
            stNoStreamTrack,
            stNoStreamTrackVideo,
            stNoStreamTrackMpeg,
            stNoStreamTrackJpeg,
            stNoStreamTrackPcm,
            stNoStreamTrackProprietary,
            stNoStreamTrackMidi,
            stNoStreamTrackMusic,
            stNoStreamTrackPictureFrame,
            stNoStreamTrackAsf,
            stNoStreamTrackPicture,
            stNoStreamTrackMp3Way,
            stNoStreamTrackMp3WayWay,
            stNoStreamTrackAnimation,
            stNoStreamTrackAmr,
            stNoStreamTrackPcm1a,
            stNoStreamTrackBmpIndexed,
            stNoStreamTrackDtmf,
            stNoStreamTrackSubtitle,
        }

        public StreamTrackType Type;
        public int TrackNumber;
        public uint StreamType;
        /// <summary>The compression fourcc of a video stream, the wave format tag of an audio stream.</summary>
        public uint Handler;
        public int Width, Height;
        public int SampleRate, Channels, BitsPerSample;
        public uint Scale, Rate, SampleSize;
        public AVIIndexEntry* Entries;
        public int Count, Current;

        public double FrameRate => SampleSize == 0 && Scale != 0 ? (double)Rate / Scale : 0;

        /// <summary>
        /// Seconds from the stream's start to a frame (video) or to a byte count (audio, whose
        /// strh gives a sample size): units times Scale over Rate.
        /// </summary>
        public double Time(long frames, long bytes)
        {
            double units = SampleSize == 0 ? frames : (double)bytes / SampleSize;
            return Rate == 0 ? 0 : units * Scale / Rate;
        }

        public void SetType()
        {
            if (StreamType == AVIReader.FourCC("vids"))
                Type = Handler == AVIReader.FourCC("MJPG") ? StreamTrackType.stNoStreamTrackJpeg
                    : Handler == AVIReader.FourCC("mpg1") || Handler == AVIReader.FourCC("mpg2") ? StreamTrackType.stNoStreamTrackMpeg
                    : StreamTrackType.stNoStreamTrackVideo;
            else if (StreamType == AVIReader.FourCC("auds"))
                Type = Handler == 1 || Handler == 3 ? StreamTrackType.stNoStreamTrackPcm
                    : Handler == 6 ? StreamTrackType.stNoStreamTrackPcm1a
                    : Handler == 0x55 ? StreamTrackType.stNoStreamTrackMp3Way
                    : Handler >= 0x160 && Handler <= 0x162 ? StreamTrackType.stNoStreamTrackAsf
                    : StreamTrackType.stNoStreamTrackProprietary;
            else if (StreamType == AVIReader.FourCC("mids"))
                Type = StreamTrackType.stNoStreamTrackMidi;
            else if (StreamType == AVIReader.FourCC("txts"))
                Type = StreamTrackType.stNoStreamTrackSubtitle;
        }
    }

    /// <summary>
    /// One frame of a stream: where its data lies in the file, its size, key-frame flag and time.
    /// </summary>
    public struct AVIIndexEntry
    {
        public long Offset;
        public uint Size;
        public bool Key;
        public double Start, End;
    }

    /// <summary>
    /// Reads a RIFF AVI file: the stream headers of hdrl, and the frames of movi through idx1.
    /// The open FileStream is kept through a GCHandle; streams and index live in native memory.
    /// </summary>
    public unsafe struct AVIReader
    {
        private long file;
        private StreamTrackInfo* tracks;
        private int trackCount;
        private int parsed;

        public static uint FourCC(string s)
        {
            return (uint)(s[0] | s[1] << 8 | s[2] << 16 | s[3] << 24);
        }

        public AVIReader* reader_avi_init()
        {
            file = 0;
            tracks = null;
            trackCount = parsed = 0;
            fixed (AVIReader* self = &this)
                return self;
        }

        /// <summary>
        /// False for a file that cannot be opened, is no RIFF AVI, or lacks its streams, movi or a
        /// whole idx1 (as a truncated file does).
        /// </summary>
        public bool reader_avi_open(string filename)
        {
            reader_avi_end();
            try
            {
                FileStream stream = File.OpenRead(filename);
                file = (long)GCHandle.ToIntPtr(GCHandle.Alloc(stream));
                BinaryReader r = new BinaryReader(stream);
                uint riff = r.ReadUInt32();
                r.ReadUInt32(); // the RIFF size: the chunks are walked to the file's end instead
                if (riff == FourCC("RIFF") && r.ReadUInt32() == FourCC("AVI "))
                {
                    long movi = -1;
                    byte[] index = null;
                    Walk(r, stream.Length, ref movi, ref index);
                    if (parsed > 0 && movi >= 0 && index != null)
                    {
                        ReadIndex(index, movi);
                        return true;
                    }
                }
            }
            catch (IOException)
            {
            }
            reader_avi_end();
            return false;
        }

        private void Walk(BinaryReader r, long end, ref long movi, ref byte[] index)
        {
            Stream s = r.BaseStream;
            while (s.Position + 8 <= end)
            {
                uint id = r.ReadUInt32(), size = r.ReadUInt32();
                long next = s.Position + size + (size & 1);
                StreamTrackInfo* t = tracks + parsed - 1;
                if (id == FourCC("LIST"))
                {
                    uint type = r.ReadUInt32();
                    if (type == FourCC("movi"))
                        movi = s.Position - 4;
                    else if (type != FourCC("strl") || parsed < trackCount)
                    {
                        parsed += type == FourCC("strl") ? 1 : 0;
                        Walk(r, Math.Min(next, end), ref movi, ref index);
                    }
                }
                else if (id == FourCC("avih") && tracks == null)
                {
                    // dwStreams; chunk ids number the streams with two digits.
                    r.ReadBytes(24);
                    trackCount = (int)Math.Min(r.ReadUInt32(), 100u);
                    tracks = (StreamTrackInfo*)Module1.@new(trackCount * sizeof(StreamTrackInfo));
                }
                else if (id == FourCC("strh") && parsed > 0)
                {
                    t->TrackNumber = parsed - 1;
                    t->StreamType = r.ReadUInt32();
                    t->Handler = r.ReadUInt32();
                    r.ReadBytes(12);
                    t->Scale = r.ReadUInt32();
                    t->Rate = r.ReadUInt32();
                    r.ReadBytes(16);
                    t->SampleSize = r.ReadUInt32();
                }
                else if (id == FourCC("strf") && parsed > 0)
                {
                    if (t->StreamType == FourCC("vids"))
                    {
                        r.ReadUInt32();
                        t->Width = r.ReadInt32();
                        t->Height = Math.Abs(r.ReadInt32());
                        r.ReadUInt32();
                        t->Handler = r.ReadUInt32();
                    }
                    else if (t->StreamType == FourCC("auds"))
                    {
                        t->Handler = r.ReadUInt16();
                        t->Channels = r.ReadUInt16();
                        t->SampleRate = r.ReadInt32();
                        r.ReadBytes(6);
                        t->BitsPerSample = r.ReadUInt16();
                    }
                    t->SetType();
                }
                else if (id == FourCC("idx1") && s.Position + size <= end)
                    index = r.ReadBytes((int)size);
                s.Position = next;
            }
        }

        /// <summary>
        /// The stream of a chunk id: its first two characters in decimal ("01wb" is stream 1),
        /// or -1.
        /// </summary>
        private int StreamOf(uint ckid)
        {
            int high = (int)(ckid & 0xFF) - '0', low = (int)(ckid >> 8 & 0xFF) - '0';
            return high >= 0 && high <= 9 && low >= 0 && low <= 9 && high * 10 + low < parsed ? high * 10 + low : -1;
        }

        /// <summary>
        /// Gives each stream its frames from the idx1 entries (id, flags, offset, size). Offsets
        /// count from the 'movi' fourcc unless the first one lies past it (absolute offsets).
        /// </summary>
        private void ReadIndex(byte[] index, long movi)
        {
            int n = index.Length / 16;
            long start = n > 0 && BitConverter.ToUInt32(index, 8) > movi ? 0 : movi;
            for (int i = 0; i < n; i++)
            {
                int stream = StreamOf(BitConverter.ToUInt32(index, i * 16));
                if (stream >= 0)
                    tracks[stream].Count++;
            }
            long* bytes = stackalloc long[parsed];
            for (int i = 0; i < parsed; i++)
            {
                tracks[i].Entries = (AVIIndexEntry*)Module1.@new(tracks[i].Count * sizeof(AVIIndexEntry));
                tracks[i].Count = 0;
                bytes[i] = 0;
            }
            for (int i = 0; i < n; i++)
            {
                int stream = StreamOf(BitConverter.ToUInt32(index, i * 16));
                if (stream < 0)
                    continue;
                StreamTrackInfo* t = tracks + stream;
                AVIIndexEntry* e = t->Entries + t->Count;
                e->Key = (BitConverter.ToUInt32(index, i * 16 + 4) & 0x10) != 0;
                e->Offset = start + BitConverter.ToUInt32(index, i * 16 + 8) + 8;
                e->Size = BitConverter.ToUInt32(index, i * 16 + 12);
                e->Start = t->Time(t->Count, bytes[stream]);
                bytes[stream] += e->Size;
                e->End = t->Time(++t->Count, bytes[stream]);
            }
        }

        public int reader_avi_get_track_count()
        {
            return parsed;
        }

        public StreamTrackInfo* reader_avi_get_track(int track)
        {
            return track >= 0 && track < parsed ? tracks + track : null;
        }

        public GarriTor.Container.TrackStatus reader_avi_get_track_status(int track)
        {
            StreamTrackInfo* t = reader_avi_get_track(track);
            if (t == null)
                return GarriTor.Container.TrackStatus.Unknown;
            return t->Current < t->Count ? GarriTor.Container.TrackStatus.Ok : GarriTor.Container.TrackStatus.EndOfTrack;
        }

        /// <summary>
        /// The next frame of the track, which then moves on; null for an unknown track or at its
        /// end.
        /// </summary>
        public AVIIndexEntry* reader_avi_next_frame(int track)
        {
            StreamTrackInfo* t = reader_avi_get_track(track);
            return t == null || t->Current >= t->Count ? null : t->Entries + t->Current++;
        }

        /// <summary>
        /// Reads the frame's data into buffer, which holds Size bytes; false if the file ends
        /// first.
        /// </summary>
        public bool reader_avi_read(AVIIndexEntry* frame, byte[] buffer)
        {
            Stream stream = (Stream)GCHandle.FromIntPtr((IntPtr)file).Target;
            stream.Position = frame->Offset;
            int done = 0, read = 1;
            while (done < buffer.Length && read > 0)
                done += read = stream.Read(buffer, done, buffer.Length - done);
            return done == buffer.Length;
        }

        /// <summary>
        /// Where reading goes on: the earliest start of the tracks' next frames, or once every
        /// track is at its end, the end of the longest.
        /// </summary>
        public double reader_avi_get_position()
        {
            double next = double.MaxValue, end = 0;
            for (int i = 0; i < parsed; i++)
            {
                StreamTrackInfo* t = tracks + i;
                if (t->Current < t->Count)
                    next = Math.Min(next, t->Entries[t->Current].Start);
                else if (t->Count > 0)
                    end = Math.Max(end, t->Entries[t->Count - 1].End);
            }
            return next < double.MaxValue ? next : end;
        }

        /// <summary>
        /// Moves every track to its frame that holds the time (half a tick of slack, as
        /// positions are TimeSpans); past a track's end, to its end.
        /// </summary>
        public void reader_avi_set_position(double seconds)
        {
            for (int i = 0; i < parsed; i++)
            {
                StreamTrackInfo* t = tracks + i;
                t->Current = 0;
                while (t->Current < t->Count && t->Entries[t->Current].End <= seconds + 0.5 / TimeSpan.TicksPerSecond)
                    t->Current++;
            }
        }

        public void reader_avi_end()
        {
            if (file != 0)
            {
                GCHandle handle = GCHandle.FromIntPtr((IntPtr)file);
                ((Stream)handle.Target).Dispose();
                handle.Free();
                file = 0;
            }
            for (int i = 0; i < parsed; i++)
                Module1.delete(tracks[i].Entries);
            Module1.delete(tracks);
            tracks = null;
            trackCount = parsed = 0;
        }
    }
}

namespace GarriTor.Container
{
    /// <summary>
    /// A track's state while reading: Unknown for a track the file does not have.
    /// </summary>
    public enum TrackStatus
    {
        Unknown = 0,
        Ok,
        EndOfTrack,
    }

    public interface IReader : IDisposable
    {
        bool Init(System.IO.Stream stream);

        MediaBuffer<byte> GetNextFrame(TrackInfo track);

        TrackStatus GetTrackStatus(TrackInfo track);

        TimeSpan Position { get; set; }

        List<TrackInfo> Tracks { get; }
    }

    public partial class AVIReader
    {
        /// <summary>
        /// Opens the file and lists its streams, numbered in file order, with their formats;
        /// false for a file that is not a whole AVI.
        /// </summary>
        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public virtual unsafe bool Init(string filename)
        {
            if (reader == null || !reader->reader_avi_open(filename))
                return false;
            filename_ = filename;
            List<TrackInfo> tracks = new List<TrackInfo>();
            for (int i = 0; i < reader->reader_avi_get_track_count(); i++)
            {
                Reader.StreamTrackInfo* t = reader->reader_avi_get_track(i);
                tracks.Add(new TrackInfo
                {
                    TrackNumber = t->TrackNumber, Codec = StreamTrackToCodec(t->Type), Width = t->Width, Height = t->Height,
                    FrameRate = t->FrameRate, SampleRate = t->SampleRate, Channels = t->Channels, BitsPerSample = t->BitsPerSample,
                });
            }
            Tracks = tracks;
            return true;
        }

        /// <summary>
        /// The track's next frame with its times and key-frame flag; null at the end of the track
        /// or for a track the file does not have.
        /// </summary>
        unsafe MediaBuffer<byte> GetNextFrame(int track)
        {
            Reader.AVIIndexEntry* frame = reader->reader_avi_next_frame(track);
            if (frame == null)
                return null;
            byte[] data = new byte[frame->Size];
            if (!reader->reader_avi_read(frame, data))
                return null;
            return new MediaBuffer<byte>(data)
            {
                StartTime = frame->Start.SecondsToTimeSpanAccurate(),
                EndTime = frame->End.SecondsToTimeSpanAccurate(),
                IsKeyFrame = frame->Key,
            };
        }
    }
}
