/*
 * Writes tracks to an AVI file through a natively allocated writer. Tracks are first queued with
 * AddTrack. Init(string) then opens the file and registers the queued tracks with the native
 * writer, once only. WriteTrack and EndTrack look up the native track by TrackNumber before
 * writing a buffer or unmapping it. Deinit ends and frees the native writer; both dispose paths
 * reach it, and the managed path is guarded so that it runs once.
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
    public class AVIWriter : IWriter
    {

        public unsafe AVIWriter()
            : base()
        {
            m_isDisposed = false;


            // The same value is passed to Module1.delete in Deinit, so the two must stay equal.
            Writer.AVICapsule* pImpl = (Writer.AVICapsule*)global::Module1.@new(64ul);

            writer = pImpl != null ? pImpl->writer_avi_init() : null;
            DelegateInvocation.Invoke();
            tempTrackList = new List<TrackInfo>();
            isInitialized = false;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private unsafe Writer.AVICapsule* writer;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        bool m_isDisposed;

        /// <summary>
        /// Holds the tracks queued by AddTrack until Init(string) passes them to the native writer.
        /// </summary>
        List<TrackInfo> tempTrackList;

        /// <summary>
        /// Set after the first successful open; from then on Init(string) returns false.
        /// </summary>
        bool isInitialized;

        void Cleanup()
        {
            if (!m_isDisposed)
            {
                Deinit();
                m_isDisposed = true;
            }
        }


        unsafe void Deinit()
        {
            Writer.AVICapsule* pi = writer;
            if (pi != null)
            {
                pi->writer_avi_end();
                global::Module1.delete(pi, 64ul);
            }
            writer = null;
        }


        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public virtual unsafe bool WriteTrack(TrackInfo track, MediaBuffer<byte> inputBuffer)
        {
            // A track the native writer cannot map yields null, and the call returns false without
            // touching the buffer.
            Writer.AVITrackInfo* pInfo = writer->writer_avi_map_track((uint)track.TrackNumber);

            if (pInfo == null)
            {
                return false;
            }

            bool r;
            byte* pin;
            // The buffer is pinned so its address stays fixed while the native write reads it,
            // with Count passed as the length. It is unpinned straight after the write.
            pin = (byte*)inputBuffer.Buffer.Pin().ToPointer();


            // IsKeyFrame is passed along with each write, and the native result is returned
            // unchanged.
            r = writer->writer_avi_write(pInfo, pin, (uint)inputBuffer.Buffer.Count, inputBuffer.IsKeyFrame);

            inputBuffer.Buffer.Unpin();

            return r;
        }

        public virtual unsafe void EndTrack(TrackInfo track)
        {
            // Unmaps the native track for this TrackNumber; a track that cannot be mapped is
            // ignored.
            Writer.AVITrackInfo* pInfo = writer->writer_avi_map_track((uint)track.TrackNumber);

            if (pInfo != null)
            {
                writer->writer_avi_unmap_track(pInfo);
            }
        }

        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public virtual bool Init(System.IO.Stream inputStream)
        {
            // Stream output is rejected with an exception; only file-based writing is meant to be
            // used.
            Precondition.Evaluate(false, "Writing to Stream object is not supported. Please use Init(string).");
            return false;
        }

        public virtual void AddTrack(TrackInfo track)
        {
            tempTrackList.Add(track);
        }

        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public virtual unsafe bool Init(string filename)
        {
            // The file is created and the tracks added so far are mapped; later ones are not
            // written.
            if (isInitialized || !writer->writer_avi_open(filename))
                return false;
            // Reached only on the first successful open. Because later calls return early, the
            // kept list is never added twice.
            foreach (TrackInfo track in tempTrackList)
                writer->writer_avi_add_track(track);
            isInitialized = true;
            return true;
        }

        /// <summary>
        /// With disposing true, Cleanup runs Deinit once; otherwise Deinit runs directly, and its
        /// null check on the pointer applies.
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
                Deinit();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    };

}
