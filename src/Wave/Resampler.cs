/*
 * Changes the sample rate of mono 16-bit audio through a native resampler. AudioConfig carries the
 * rate, bit depth and channel count, defaulting to 0, 16 and 1. Resampler holds one AudioConfig
 * for input and one for output. Init checks them, passes them to the native resampler and records
 * whether it initialised. Resample converts a buffer's bytes and copies the source buffer's
 * metadata onto the result. Disposal destroys and frees the native resampler, and the managed path
 * runs once.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace GarriTor.Wave
{
    public class AudioConfig
    {
        /// <summary>
        /// The defaults of 16 bits and one channel pass Resampler.Init's checks. The rate starts at
        /// 0, and Init does not check it.
        /// </summary>
        public AudioConfig()
        {
            this.sampleRate_ = 0;
            this.bitsPerSample_ = 16;
            this.channels_ = 1;
        }

        int sampleRate_;

        public int SampleRate
        {
            get
            {
                return sampleRate_;
            }
            set
            {
                sampleRate_ = value;
            }
        }


        int bitsPerSample_;

        public int BitsPerSample
        {
            get
            {
                return bitsPerSample_;
            }
            set
            {
                bitsPerSample_ = value;
            }
        }



        int channels_;

        public int Channels
        {
            get
            {
                return channels_;
            }
            set
            {
                channels_ = value;
            }
        }
    }




    public partial class Resampler : IDisposable
    {


        public unsafe Resampler()
            : base()
        {
            this.m_isDisposed = false;
            input_ = new AudioConfig();
            output_ = new AudioConfig();
            this.isInitialized = false;
            // Allocated for its own type and then constructed; if allocation fails, resampler
            // stays null.
            Decoder.BaseResampler* pImpl = global::Module1.@new<Decoder.BaseResampler>();

            resampler = (pImpl != null ? pImpl->Construct() : null);
            DelegateInvocation.Invoke();
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        int upSample;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        int downSample;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        bool isInitialized;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool m_isDisposed;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        unsafe Decoder.BaseResampler* resampler;


        void Cleanup()
        {
            if (!m_isDisposed)
            {
                Deinit();
                m_isDisposed = true;
            }
        }


        /// <summary>
        /// Destroys and frees the native resampler; the m_isDisposed flag in Cleanup keeps the
        /// managed path from doing this twice.
        /// </summary>
        unsafe void Deinit()
        {
            Decoder.BaseResampler* pi = resampler;
            if (pi != null)
            {
                pi->Destructor();
                global::Module1.delete(pi);
            }
        }



        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool Init()
        {
            // Channels are checked before bit depth, so a stereo 8-bit configuration throws the
            // channel error.
            if (input_.Channels == 1 && output_.Channels == 1)
            {
                if (input_.BitsPerSample == 16 && output_.BitsPerSample == 16)
                {
                    //support only 16-bit sample size.

                    this.upSample = output_.SampleRate / 100;
                    // Both factors are the rates divided by 100 with integer division. For
                    // example, 44100 and 16000 give 441 and 160, and any rate under 100 gives 0.
                    this.downSample = input_.SampleRate / 100;

                    this.resampler->SetInformation(16, 1, input_.SampleRate);
                    this.resampler->SetOutputInformation(16, 1, output_.SampleRate);

                    // isInitialized keeps the native Init result, and the same value is returned.
                    this.isInitialized = this.resampler->Init();

                    return this.isInitialized;
                }
                throw new NotSupportedException("Resampler only supports 16-bit sample size.");
            }
            throw new NotSupportedException("No Channel merging/(de)interleaving supported! Amount of Channels must be 1.");
        }


        public MediaBuffer<byte> Resample(MediaBuffer<byte> buffer)
        {
            // A null result from the OffsetBuffer overload is passed on as null; otherwise the new
            // buffer takes the source buffer's metadata.
            OffsetBuffer<byte> resampled = Resample(buffer.Buffer);
            if (resampled == null) return null;
            return (new MediaBuffer<byte>(resampled)).CopyMetaDataFrom(buffer);
        }

        /// <summary>
        /// The settings are read only by Init, so changes made after Init reach the native
        /// resampler on the next Init call.
        /// </summary>
        AudioConfig input_;

        public AudioConfig Input
        {
            get
            {
                return input_;
            }
            set
            {
                input_ = value;
            }
        }

        /// <summary>
        /// Like Input, the settings are copied to the native resampler only when Init runs.
        /// </summary>
        AudioConfig output_;

        public AudioConfig Output
        {
            get
            {
                return output_;
            }
            set
            {
                output_ = value;
            }
        }

        /// <summary>
        /// With disposing true, Cleanup runs Deinit once; otherwise Deinit runs directly.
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
    }
}
