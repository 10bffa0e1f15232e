/*
 * Wraps a natively allocated AVI reader behind the IReader interface. The constructor allocates
 * and initialises the native object, and the instance members pass track status, position and
 * frame requests to it through the reader pointer. Close ends the native reader, frees its memory
 * and clears the pointer. Both dispose paths reach Close, and the managed path is guarded by
 * m_isDisposed so that it runs once. Tracks holds a managed track list that derived classes
 * assign, and StreamTrackToCodec translates native stream track types into Codec values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using GarriTor.Helpers;

namespace GarriTor.Container
{
    public partial class AVIReader : IReader
    {
        public unsafe AVIReader() : base()
        {
            this.m_isDisposed = false;

            // The same value is passed to Module1.delete in Close, so the two must stay equal.
            Reader.AVIReader* pImpl = (Reader.AVIReader*)global::Module1.@new(648ul);

            // If allocation returned null, reader stays null, and Close treats that as nothing to
            // release.
            reader = pImpl != null ? pImpl->reader_avi_init() : null;
            DelegateInvocation.Invoke();
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string filename_;

        /// <summary>
        /// The native reader owned by this instance. It is null when allocation failed and after
        /// Close, which is the only place here that frees it.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private unsafe Reader.AVIReader* reader;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private List<TrackInfo> tracks_;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private bool m_isDisposed;

        void Cleanup()
        {
            if (!m_isDisposed)
            {
                Close();
                m_isDisposed = true;
            }
        }


        void Deinit()
        {
            Close();
        }


        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public virtual bool Init(System.IO.Stream stream)
        {
            return false;
        }

        /// <summary>
        /// The frame is looked up by the track's TrackNumber, so TrackInfo objects with equal
        /// numbers read the same track.
        /// </summary>
        public virtual MediaBuffer<byte> GetNextFrame(TrackInfo track)
        {
            return GetNextFrame(track.TrackNumber);
        }

        unsafe TrackStatus GetTrackStatus(int track)
        {
            return reader->reader_avi_get_track_status( track);
        }

        /// <summary>
        /// The status comes from the native reader for track.TrackNumber. The TrackInfo itself is
        /// not checked against Tracks.
        /// </summary>
        public virtual unsafe TrackStatus GetTrackStatus( TrackInfo track)
        {
            return reader->reader_avi_get_track_status( track.TrackNumber);
        }


        /// <summary>
        /// Position is exchanged with the native reader in seconds. The getter converts the native
        /// value with SecondsToTimeSpanAccurate, and the setter passes TotalSeconds; for example, a
        /// TimeSpan of 1 min 30.5 s is sent as 90.5.
        /// </summary>
        public virtual unsafe TimeSpan Position
        {
            get
            {
                return reader->reader_avi_get_position().SecondsToTimeSpanAccurate();
            }
            set
            {
                reader->reader_avi_set_position( value.TotalSeconds);
            }
        }


        public virtual List<TrackInfo> Tracks
        {
            get
            {
                return this.tracks_;
            }
            protected set
            {
                this.tracks_ = value;
            }
        }


        /// <summary>
        /// Indexes Tracks by list position, which need not match a TrackNumber. An index outside
        /// the list throws ArgumentOutOfRangeException from List.
        /// </summary>
        TrackInfo GetTrack(int track)
        {
            return this.Tracks[track];
        }


        /// <summary>
        /// Ends the native reader before freeing its block, then nulls the field. A repeated Close,
        /// from Deinit or from either dispose path, therefore does nothing.
        /// </summary>
        unsafe void Close()
        {
            Reader.AVIReader* pi = this.reader;
            if (pi != null)
            {
                pi->reader_avi_end();
                global::Module1.delete(pi, 648ul);
            }
            this.reader = null;
        }

        /// <summary>
        /// Maps each native track type to a Codec. Both Mp3Way variants give MP3WAY, and any type
        /// not listed falls back to NONE, the same as stNoStreamTrack.
        /// </summary>
        Codec StreamTrackToCodec(Reader.StreamTrackInfo.StreamTrackType stt)
        {
            switch (stt)
            {
                case Reader.StreamTrackInfo.StreamTrackType.stNoStreamTrack: return Codec.NONE;
                case Reader.StreamTrackInfo.StreamTrackType.stNoStreamTrackVideo: return Codec.VIDEO;
                case Reader.StreamTrackInfo.StreamTrackType.stNoStreamTrackMpeg: return Codec.MPEG;
                case Reader.StreamTrackInfo.StreamTrackType.stNoStreamTrackJpeg: return Codec.JPEG;
                case Reader.StreamTrackInfo.StreamTrackType.stNoStreamTrackPcm: return Codec.PCM;
                case Reader.StreamTrackInfo.StreamTrackType.stNoStreamTrackProprietary: return Codec.PROPRIETARY;
                case Reader.StreamTrackInfo.StreamTrackType.stNoStreamTrackMidi: return Codec.MIDI;
                case Reader.StreamTrackInfo.StreamTrackType.stNoStreamTrackMusic: return Codec.TONES;
                case Reader.StreamTrackInfo.StreamTrackType.stNoStreamTrackPictureFrame: return Codec.PNG;
                case Reader.StreamTrackInfo.StreamTrackType.stNoStreamTrackAsf: return Codec.WMA;
                case Reader.StreamTrackInfo.StreamTrackType.stNoStreamTrackPicture: return Codec.PICTURE;
                case Reader.StreamTrackInfo.StreamTrackType.stNoStreamTrackMp3Way: return Codec.MP3WAY;
                case Reader.StreamTrackInfo.StreamTrackType.stNoStreamTrackMp3WayWay: return Codec.MP3WAY;
                case Reader.StreamTrackInfo.StreamTrackType.stNoStreamTrackAnimation: return Codec.ANIMATION;
                case Reader.StreamTrackInfo.StreamTrackType.stNoStreamTrackAmr: return Codec.AMRNB;
                case Reader.StreamTrackInfo.StreamTrackType.stNoStreamTrackPcm1a: return Codec.PCM1A;
                case Reader.StreamTrackInfo.StreamTrackType.stNoStreamTrackBmpIndexed: return Codec.BMPRAW;
                case Reader.StreamTrackInfo.StreamTrackType.stNoStreamTrackDtmf: return Codec.DTMF;
                case Reader.StreamTrackInfo.StreamTrackType.stNoStreamTrackSubtitle: return Codec.SUBTITLE;
                default: return Codec.NONE;
            };
        }

        /// <summary>
        /// With disposing true, the once-only Cleanup runs. Otherwise Close runs directly, which is
        /// safe to repeat because it nulls the pointer.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Cleanup();
            }
            else
            {
                Close();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }
}
