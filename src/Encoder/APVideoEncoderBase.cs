/*
 * Shared base for video encoders that own one extra native object, plus the mapping from native
 * status codes to CodecOperationStatus. The constructor allocates an 8-byte pimpl and has
 * Module1.cqw fill it; its first word may point to a second 8-byte block. Disposal frees the inner
 * block before the pimpl. Dispose(true) goes through Destroy and the isDisposed flag, so repeated
 * Dispose calls free once. Dispose(false) calls FreeNative directly. Subclasses supply
 * LastEncodedFrameType and use the protected useRGB and stopWatch fields.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace GarriTor.Encoder
{
    internal class APVideoEncoderBaseHelper
    {
        /// <summary>
        /// Maps native codes one to one by name. Any unlisted value, including a future one,
        /// becomes UnknownError instead of throwing.
        /// </summary>
        public static CodecOperationStatus ConvertStatusToManaged(Video.Common.NativeCodecOperationStatusType initStatus)
        {
            switch (initStatus)
            {
                case Video.Common.NativeCodecOperationStatusType.OK:
                    return CodecOperationStatus.OK;
                case Video.Common.NativeCodecOperationStatusType.FatalError:
                    return CodecOperationStatus.FatalError;
                case Video.Common.NativeCodecOperationStatusType.NotEnoughMemory:
                    return CodecOperationStatus.NotEnoughMemory;
                case Video.Common.NativeCodecOperationStatusType.InvalidAnalyzeMacroblock:
                    return CodecOperationStatus.InvalidAnalyzeMacroblock;
                case Video.Common.NativeCodecOperationStatusType.InvalidMotionVector:
                    return CodecOperationStatus.InvalidMotionVector;
                case Video.Common.NativeCodecOperationStatusType.InvalidArgument:
                    return CodecOperationStatus.InvalidArgument;
                case Video.Common.NativeCodecOperationStatusType.OutOfRangeArgumentViolation:
                    return CodecOperationStatus.OutOfRangeArgumentViolation;
                case Video.Common.NativeCodecOperationStatusType.SameReferenceViolation:
                    return CodecOperationStatus.SameReferenceViolation;
                case Video.Common.NativeCodecOperationStatusType.UnknownError:
                    return CodecOperationStatus.UnknownError;
                case Video.Common.NativeCodecOperationStatusType.UnsupportedVideoSizeViolation:
                    return CodecOperationStatus.UnsupportedVideoSizeViolation;
                default:
                    return CodecOperationStatus.UnknownError;
            }
        }
    }

    /// <summary>
    /// Only the pimpl and its inner block are released here. Encoder objects in subclasses are
    /// freed by their own routines.
    /// </summary>
    public abstract class APVideoEncoderBase : AVideoEncoderBase, IDisposable
    {
        /// <summary>
        /// Starts false in the constructor.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool useRGB;

        /// <summary>
        /// Created in the constructor but not started there.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected Stopwatch stopWatch;

        /// <summary>
        /// Only Destroy sets this. Because FreeNative does not clear apVideoPimpl, this flag is
        /// what keeps a second Dispose from freeing the same blocks.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected bool isDisposed;

        /// <summary>
        /// Null when the 8-byte allocation returned null; FreeNative then has nothing to free.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private unsafe APVideoEncoderBasePimpl* apVideoPimpl;

        protected internal abstract VideoFrameType LastEncodedFrameType { get; }

        /// <summary>
        /// The 8-byte pimpl stores a pointer to another 8-byte block in its first word. Both blocks
        /// are released in FreeNative.
        /// </summary>
        public unsafe APVideoEncoderBase()
        {
            isDisposed = false;
            useRGB = false;
            stopWatch = new Stopwatch();
            APVideoEncoderBasePimpl* ptr = (APVideoEncoderBasePimpl*)Module1.@new(8uL);
            // If cqw throws, constructed stays false and the finally frees the raw 8-byte block
            // before the exception propagates.
            bool constructed = false;
            APVideoEncoderBasePimpl* value;
            try
            {
                // A null allocation skips cqw and leaves apVideoPimpl null.
                if (ptr != null)
                {
                    value = Module1.cqw(ptr);
                }
                else
                {
                    value = null;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Module1.delete(ptr, 8uL);
                }
            }
            apVideoPimpl = value;
        }

        private void Destroy()
        {
            // First call frees and sets the flag; later calls do nothing.
            if (!isDisposed)
            {
                FreeNative();
                isDisposed = true;
            }
        }

        /// <summary>
        /// The inner pointer is read and freed before the pimpl itself, because it cannot be read
        /// once the outer block is gone. A zero inner pointer is skipped.
        /// </summary>
        private unsafe void FreeNative()
        {
            APVideoEncoderBasePimpl* ptr = apVideoPimpl;
            if (ptr != null)
            {
                // The first word of the pimpl is the inner block's address.
                long block = *(long*)ptr;
                if (block != 0L)
                {
                    Module1.delete((void*)block, 8uL);
                }
                Module1.delete(ptr, 8uL);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // The disposing path uses the flag; the other path frees directly without setting it.
            if (disposing)
            {
                Destroy();
                return;
            }
            FreeNative();
        }

        public sealed override void Dispose()
        {
            // GC.SuppressFinalize comes after the release, so the finalizer cannot free the same
            // blocks a second time.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
