using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace std
{
    /// <summary>
    /// Size = 16 fixes the native size even though only one long is declared. Copies and
    /// destruction go through the runtime helpers so both halves are handled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    internal struct exception_ptr
    {
        private long value;

        [SpecialName]
        public static unsafe void Copy(exception_ptr* destination, exception_ptr* source)
        {
            Module1.__ExceptionPtrCopy((void*)destination, (void*)source);
        }

        [SpecialName]
        public static unsafe void Destroy(exception_ptr* target)
        {
            Module1.__ExceptionPtrDestroy((void*)target);
        }
    }
}

namespace GarriTor.Encoder
{
    public class AACEncoder : AAudioEncoderBase, IDisposable
    {
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private unsafe global::Encoder.AACEncoder* encoder;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool m_isDisposed;

        /// <summary>
        /// The 40 bytes allocated here must match the size passed to every delete of this pointer.
        /// </summary>
        public unsafe AACEncoder()
        {
            m_isDisposed = false;
            global::Encoder.AACEncoder* ptr = (global::Encoder.AACEncoder*)Module1.@new(40uL);
            bool flag = false;
            global::Encoder.AACEncoder* value;
            try
            {
                // If the allocation returns null, encoder stays null, and FreeNative then does
                // nothing.
                if (ptr != null)
                {
                    value = Module1.eea(ptr);
                }
                else
                {
                    value = null;
                }
                flag = true;
            }
            finally
            {
                // flag is still false only if eea threw. In that case the raw block is freed here,
                // because no object owns it yet.
                if (!flag)
                {
                    Module1.delete(ptr, 40uL);
                }
            }
            encoder = value;
            base.Codec = Codec.AAC;
            DelegateInvocation.Invoke();
        }

        /// <summary>
        /// m_isDisposed turns repeated Dispose calls into no-ops.
        /// </summary>
        private void Destroy()
        {
            if (!m_isDisposed)
            {
                FreeNative();
                m_isDisposed = true;
            }
        }

        /// <summary>
        /// eeb runs before the memory is released. Setting the pointer to null makes a second call
        /// harmless.
        /// </summary>
        private unsafe void FreeNative()
        {
            global::Encoder.AACEncoder* ptr = encoder;
            if (ptr != null)
            {
                Module1.eeb(ptr);
                Module1.delete(ptr, 40uL);
            }
            encoder = null;
        }

        /// <summary>
        /// The non-disposing path skips the m_isDisposed flag and frees the native object directly.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Destroy();
                return;
            }
            FreeNative();
        }

        /// <summary>
        /// Finalization is suppressed only after the native encoder has been released.
        /// </summary>
        public sealed override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace GarriTor.Decoder
{
    public partial class AC3Decoder : AAudioDecoderBase, IDisposable
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private unsafe global::Decoder.AC3Decoder* decoder;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool m_isDisposed;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private AudioDecoderConfiguration configuration;

        /// <summary>
        /// Same ownership pattern as AACEncoder, with a 616-byte native block.
        /// </summary>
        public unsafe AC3Decoder()
        {
            m_isDisposed = false;
            global::Decoder.AC3Decoder* ptr = (global::Decoder.AC3Decoder*)Module1.@new(616uL);
            bool flag = false;
            global::Decoder.AC3Decoder* value;
            try
            {
                if (ptr != null)
                {
                    value = Module1.eel(ptr);
                }
                else
                {
                    value = null;
                }
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    Module1.delete(ptr, 616uL);
                }
            }
            decoder = value;
            DelegateInvocation.Invoke();
        }

        /// <summary>
        /// Guards eyo so that Dispose runs it at most once.
        /// </summary>
        private void Destroy()
        {
            if (!m_isDisposed)
            {
                eyo();
                m_isDisposed = true;
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Destroy();
                return;
            }
            eyo();
        }

        public sealed override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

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

    public abstract class APVideoEncoderBase : AVideoEncoderBase, IDisposable
    {
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool useRGB;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected Stopwatch stopWatch;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected bool isDisposed;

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
            bool flag = false;
            APVideoEncoderBasePimpl* value;
            try
            {
                if (ptr != null)
                {
                    value = Module1.cqw(ptr);
                }
                else
                {
                    value = null;
                }
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    Module1.delete(ptr, 8uL);
                }
            }
            apVideoPimpl = value;
        }

        private void Destroy()
        {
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
                long num = *(long*)ptr;
                if (num != 0L)
                {
                    Module1.delete((void*)num, 8uL);
                }
                Module1.delete(ptr, 8uL);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Destroy();
                return;
            }
            FreeNative();
        }

        public sealed override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace GarriTor.Decoder
{
    public partial class WMADecoder : AAudioDecoderBase, IDisposable
    {
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private unsafe global::Decoder.WMADecoder* decoder;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private AudioDecoderConfiguration configuration;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool m_isDisposed;

        /// <summary>
        /// Same ownership pattern as AACEncoder, with a 120-byte native block.
        /// </summary>
        public unsafe WMADecoder()
        {
            m_isDisposed = false;
            global::Decoder.WMADecoder* ptr = (global::Decoder.WMADecoder*)Module1.@new(120uL);
            bool flag = false;
            global::Decoder.WMADecoder* value;
            try
            {
                if (ptr != null)
                {
                    value = Module1.erc(ptr);
                }
                else
                {
                    value = null;
                }
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    Module1.delete(ptr, 120uL);
                }
            }
            decoder = value;
            DelegateInvocation.Invoke();
        }

        private void Destroy()
        {
            if (!m_isDisposed)
            {
                faq();
                m_isDisposed = true;
            }
        }

        /// <summary>
        /// Forwards the version to erh on the native decoder.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        internal unsafe void SetCodecVersion(int version)
        {
            Module1.erh(decoder, version);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Destroy();
                return;
            }
            faq();
        }

        public sealed override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Differs from WMADecoder only in the codec version, 9, that it sets after the base
    /// constructor has built the native decoder.
    /// </summary>
    public class WMAProDecoder : WMADecoder
    {
        public WMAProDecoder()
        {
            bool flag = false;
            try
            {
                SetCodecVersion(9);
                DelegateInvocation.Invoke();
                flag = true;
            }
            finally
            {
                // If SetCodecVersion or Invoke throws, the caller never gets the object. The
                // native decoder is therefore released here before the exception propagates.
                if (!flag)
                {
                    base.Dispose(true);
                }
            }
        }

        private void ReleasePro()
        {
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // The finally makes base.Dispose(true) run even when ReleasePro throws, and also
                // after the return.
                try
                {
                    ReleasePro();
                    return;
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            // Finalizer path: ReleasePro is skipped and only the base release runs.
            base.Dispose(false);
        }
    }
}
