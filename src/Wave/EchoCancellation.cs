/*
 * Declares an echo cancellation configuration, which adds a frame size and a tail length to the
 * basic audio settings. It also declares an echo canceller wrapper that allocates a native holder
 * and a native canceller in its constructor and can reset the canceller.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace GarriTor.Wave
{
    public class EchoCancellationConfig : AudioConfig
    {
        int frameSize_;

        public int FrameSize
        {
            get
            {
                return frameSize_;
            }
            set
            {
                frameSize_ = value;
            }
        }


        int tailLength_;

        public int TailLength
        {
            get
            {
                return tailLength_;
            }
            set
            {
                tailLength_ = value;
            }
        }
    }

    public class EchoCancellation
    {

        public unsafe EchoCancellation()
            : base()
        {
            // The holder and the canceller are allocated separately. If the holder allocation
            // fails, internalEC is null and no canceller is created.
            InternalEC* ex = (InternalEC*)global::Module1.@new(16ul);
            if (ex != null)
            {
                global::Signals.EchoCanceller* canceller = (global::Signals.EchoCanceller*)global::Module1.@new(16ul);

                // If only the canceller allocation fails, the holder keeps a null canceller
                // pointer.
                ex->EchoCanceller = canceller != null ? canceller->Init() : null;
            }

            this.internalEC = ex;
        }


        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        unsafe InternalEC* internalEC;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        EchoCancellationConfig InputConfiguration;


        /// <summary>
        /// Reset goes through both pointers, so it relies on both allocations in the constructor
        /// having succeeded.
        /// </summary>
        public unsafe void Reset()
        {
            this.internalEC->EchoCanceller->Reset();
        }

    }
}
