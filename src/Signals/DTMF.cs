/*
 * Provides DTMF detector and generator wrappers, each owning a native tone generator that is
 * switched to the DTMF generator type at construction. A small value type holds a tone string and
 * a duration. Both wrappers pass Init, the sample frequency and the bit depth through to the
 * native object, and both report one channel. Destructor ends and frees the native object, then
 * nulls the pointer. It is reached from Dispose and from the finalizer, and the null check makes
 * any later call do nothing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GarriTor.Signals
{
    /// <summary>
    /// A plain holder whose setters are internal, so only this assembly can fill in the tone text
    /// and its duration.
    /// </summary>
    public class DTMFDetectorTone
    {
        private string tone_;

        public string Tone
        {
            get
            {
                return tone_;
            }
            internal set
            {
                tone_ = value;
            }
        }

        private TimeSpan duration_;

        public TimeSpan Duration
        {
            get
            {
                return duration_;
            }
            internal set
            {
                duration_ = value;
            }
        }
    }

    public class DTMFDetector : IDisposable
    {
        public unsafe DTMFDetector()
            : base()
        {
            global::Signals.ToneGenerator* gen = null;

            // The same value is passed to Module1.delete in Destructor, so the two must stay
            // equal.
            global::Signals.ToneGenerator* db = (global::Signals.ToneGenerator*)global::Module1.@new(64ul);

            gen = db != null ? db->Construct() : null;

            this.det = gen;
            // The generator type is set right after construction, before anything else uses the
            // native object.
            gen->GeneratorType(global::Signals.ToneGenerator.GeneratorTypes.DTMF);
            DelegateInvocation.Invoke();
            // The detector starts with a sample frequency of 8000, which the SampleFrequency
            // property can change.
            this.det->SampleFrequency(8000);
        }


        /// <summary>
        /// Frees the native generator if Dispose was never called; after Dispose, finalization is
        /// suppressed.
        /// </summary>
        ~DTMFDetector()
        {
            this.Destructor();
        }


        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool Init()
        {
            unsafe
            {
                return this.det->Init();
            }
        }
       
        /// <summary>
        /// Values are converted between int and the native unsigned type with unchecked casts, so
        /// setting -1 here passes 4294967295.
        /// </summary>
        public int SampleFrequency 
        { 
            get
            {
                unsafe
                {
                    return (int)this.det->SampleFrequency();
                }
            }
            set
            {
                unsafe
                {
                    this.det->SampleFrequency((uint)value);
                }
            }
        }

        /// <summary>
        /// Read-only; the bit depth comes from the native generator.
        /// </summary>
        public int BitsPerSample
        {
            get
            {
                unsafe
                {
                    return (int)this.det->BitsPerSample();
                }
            }
        }

        /// <summary>
        /// Anzahl von Wave-Eingangskanälen(vorerst).
        /// </summary>
        public int Channels
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Runs the native destructor, frees the block and nulls det, so a second call from Dispose
        /// or the finalizer does nothing.
        /// </summary>
        unsafe void Destructor()
        {
            global::Signals.ToneGenerator* pi = this.det;
            if (pi != null)
            {
                pi->Destructor();
                global::Module1.delete(pi, 64ul);
            }
            this.det = null;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private unsafe global::Signals.ToneGenerator* det;

        /// <summary>
        /// Destroys and undoes all operational parts from the constructor.
        /// </summary>
        /// <param name="disposing">
        /// true when called from Dispose().
        /// </param>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            // Both branches free the native generator, because it is unmanaged memory that the
            // finalizer path must release too.
            if (disposing)
            {
                this.Destructor();
            }
            else
            {
                this.Destructor();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

    }


    public class DTMFGenerator : IDisposable
    {
        /// <summary>
        /// Unlike DTMFDetector, no sample frequency is set here; the generator keeps the native
        /// object's starting value.
        /// </summary>
        public unsafe DTMFGenerator() : base()
        {
            global::Signals.ToneGenerator* gen = null;

            // The same value is passed to Module1.delete in Destructor, so the two must stay
            // equal.
            global::Signals.ToneGenerator* db = (global::Signals.ToneGenerator*)global::Module1.@new(64ul);

            gen = db != null ? db->Construct() : null;

            this.gen = gen;
            gen->GeneratorType(global::Signals.ToneGenerator.GeneratorTypes.DTMF);
            DelegateInvocation.Invoke();
        }


        ~DTMFGenerator()
        {
            this.Destructor();
        }


        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool Init()
        {
            unsafe
            {
                return this.gen->Init();
            }
        }

        /// <summary>
        /// Uses the same unchecked int/uint conversion as DTMFDetector.SampleFrequency.
        /// </summary>
        public int SampleFrequency
        {
            get
            {
                unsafe
                {
                    return (int)this.gen->SampleFrequency();
                }
            }
            set
            {
                unsafe
                {
                    this.gen->SampleFrequency((uint)value);
                }
            }
        }

        public int BitsPerSample
        {
            get
            {
                unsafe
                {
                    return (int)this.gen->BitsPerSample();
                }
            }
        }

        /// <summary>
        /// Anzahl von Wave-Eingangskanälen(vorerst).
        /// </summary>
        public int Channels
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Runs the native destructor, frees the block and nulls gen, so repeated calls do nothing.
        /// </summary>
        unsafe void Destructor()
        {
            global::Signals.ToneGenerator* pi = this.gen;
            if (pi != null)
            {
                pi->Destructor();
                global::Module1.delete(pi, 64ul);
            }
            this.gen = null;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private unsafe global::Signals.ToneGenerator* gen;

        /// <summary>
        /// Destroys and undoes all operational parts from the constructor.
        /// </summary>
        /// <param name="disposing">
        /// true when called from Dispose().
        /// </param>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.Destructor();
            }
            else
            {
                this.Destructor();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

    }
}
