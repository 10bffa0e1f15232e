// Replacement for the signal-processing parts of Intel's Integrated Performance Primitives (IPP)
// that the wave wrappers call, outside code that these machines lack: the G.169 automatic level
// control on 16-bit samples (its state, level and gain setters, the control itself, ippsFree)
// and the noise filter's level setter with IppsFree. Written here from what the callers need.
using System;

internal partial class Module1
{
    /// <summary>
    /// Level-control state. Levels are dB below full scale, measured as RMS against 32768;
    /// the gain limit is in dB; Gain is the factor now applied.
    /// </summary>
    private struct ALCState_G169
    {
        public float Target;
        public float Threshold;
        public float MaxGain;
        public float Gain;
    }

    /// <summary>Samples measured and given one gain together.</summary>
    private const int ALCBlock = 80;

    /// <summary>The most the gain rises in one block: 1 dB.</summary>
    private const double ALCRise = 1.1220184543019633;

    /// <summary>
    /// A new level-control state at unity gain; ippsFree frees it.
    /// </summary>
    internal static unsafe sbyte* ippsALCInit_G169_16s()
    {
        ALCState_G169* state = @new<ALCState_G169>();
        state->Gain = 1;
        return (sbyte*)state;
    }

    internal static unsafe void ippsALCSetLevel_G169_16s(float targetLevel, float thresholdLevel, sbyte* pState)
    {
        ((ALCState_G169*)pState)->Target = targetLevel;
        ((ALCState_G169*)pState)->Threshold = thresholdLevel;
    }

    internal static unsafe void ippsALCSetGain_G169_16s(float gain, sbyte* pState)
    {
        ((ALCState_G169*)pState)->MaxGain = gain;
    }

    /// <summary>
    /// Steers each block of samples towards the target level: a quieter block is raised, by at
    /// most the gain limit; nothing leaves louder than the threshold level, and no sample is
    /// clipped. The gain falls at once and rises by at most 1 dB a block, ramped over the block;
    /// a silent block keeps the gain. pSrc and pDst may be the same.
    /// </summary>
    internal static unsafe void ippsALC_G169_16s(short* pSrc, short* pDst, int len, sbyte* pState)
    {
        ALCState_G169* state = (ALCState_G169*)pState;
        double target = ALCLevel(state->Target), threshold = ALCLevel(state->Threshold);
        double maxGain = Math.Pow(10, state->MaxGain / 20.0);
        for (int start = 0; start < len; start += ALCBlock)
        {
            int n = Math.Min(ALCBlock, len - start);
            double sum = 0;
            int peak = 0;
            for (int i = start; i < start + n; i++)
            {
                sum += (double)pSrc[i] * pSrc[i];
                peak = Math.Max(peak, Math.Abs((int)pSrc[i]));
            }
            double rms = Math.Sqrt(sum / n), from = state->Gain, to = from;
            if (rms >= 1)
            {
                double wanted = Math.Min(Math.Max(target / rms, 1), maxGain);
                wanted = Math.Min(Math.Min(wanted, threshold / rms), short.MaxValue / (double)peak);
                to = wanted < from ? wanted : Math.Min(wanted, from * ALCRise);
                if (to < from)
                    from = to;
            }
            for (int i = 0; i < n; i++)
            {
                double value = pSrc[start + i] * (from + (to - from) * (i + 1) / n);
                pDst[start + i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(value)));
            }
            state->Gain = (float)to;
        }
    }

    private static double ALCLevel(float dbBelowFullScale)
    {
        return 32768 * Math.Pow(10, -dbBelowFullScale / 20.0);
    }

    internal static unsafe void ippsFree(sbyte* pointer)
    {
        delete(pointer);
    }
}

namespace GarriTor.Natives.Intel
{
    internal static partial class IPP
    {
        /// <summary>
        /// Sets the level of a noise filter's state, which keeps it in its first word.
        /// </summary>
        internal static unsafe void IppsFilterNoiseLevel_EC_32f(global::Intel.IPP.IppsNRLevel level, sbyte* pState)
        {
            *(global::Intel.IPP.IppsNRLevel*)pState = level;
        }

        internal static unsafe void IppsFree(sbyte* pointer)
        {
            Module1.delete(pointer);
        }
    }
}
