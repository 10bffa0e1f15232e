/*
 * Applies automatic level control to 16-bit audio through a native ALC state. The constructor
 * creates the state and loads default threshold, target and gain levels into it. The level
 * properties keep managed copies and push each change to the native state once it exists. Apply
 * runs a buffer through the state into a new buffer of the same length. Dispose frees the native
 * state.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;


namespace GarriTor.Wave
{
    public class AutomaticGainControl : IDisposable
    {
        public AutomaticGainControl()
            : base()
        {
            // isInitialized stays false until the native state exists, so the property setters
            // never pass pALCMem to native code before then.
            isInitialized = false;
            _thresholdLevel = 6.0F;
            _targetLevel = 6.0F;
            _gainLevel = 15.0F;
            DelegateInvocation.Invoke();
            // Sets up the native level-control state with the levels above.
            unsafe
            {
                pALCMem = Module1.ippsALCInit_G169_16s();
                Module1.ippsALCSetLevel_G169_16s(_targetLevel, _thresholdLevel, pALCMem);
                Module1.ippsALCSetGain_G169_16s(_gainLevel, pALCMem);
            }
            isInitialized = true;
        }


        /// <summary>
        /// Frees the native state only if it was created.
        /// </summary>
        private unsafe void Deinit()
        {
            if (isInitialized)
            {
                Module1.ippsFree(pALCMem);
            }
        }


        public unsafe float ThresholdLevel
        {
            get
            {
                return _thresholdLevel;
            }
            set
            {
                _thresholdLevel = value;
                if (isInitialized)
                {
                    // Target and threshold are sent together, so changing either one re-sends the
                    // other's current value.
                    Module1.ippsALCSetLevel_G169_16s(_targetLevel, value, pALCMem);
                }
            }
        }

        public unsafe float TargetLevel
        {
            get
            {
                return _targetLevel;
            }
            set
            {
                _targetLevel = value;
                if (isInitialized)
                {
                    Module1.ippsALCSetLevel_G169_16s(value, _thresholdLevel, pALCMem);
                }
            }
        }

        public unsafe float GainLevel
        {
            get
            {
                return _gainLevel;
            }
            set
            {
                this._gainLevel = value;
                if (isInitialized)
                {
                    Module1.ippsALCSetGain_G169_16s(value, pALCMem);
                }
            }
        }



        public unsafe MediaBuffer<byte> Apply(MediaBuffer<byte> inputBuffer)
        {
            // The output buffer has the same byte count as the input. Both buffers are pinned and
            // read as 16-bit samples.
            MediaBuffer<byte> mb = new MediaBuffer<byte>(new byte[inputBuffer.Buffer.Count]);
            int words;
            short* pu = (short*)inputBuffer.Buffer.Pin().ToPointer();
            short* pd = (short*)mb.Buffer.Pin().ToPointer();
            // The sample count is half the byte count; for example, 960 bytes give 480 samples. An
            // odd trailing byte is left out of the count.
            words = inputBuffer.Buffer.Count / 2;
            Module1.ippsALC_G169_16s(pu, pd, words, pALCMem);
            inputBuffer.Buffer.Unpin();
            mb.Buffer.Unpin();
            return mb;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private float _thresholdLevel;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private float _targetLevel;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private float _gainLevel;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isInitialized;

        /// <summary>
        /// Native ALC state returned by ippsALCInit_G169_16s and released by ippsFree in Deinit.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private unsafe SByte* pALCMem;

        /// <summary>
        /// Only the managed path frees the native state; the class has no finalizer.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]bool disposing)
        {
            if (disposing)
            {
                Deinit();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
