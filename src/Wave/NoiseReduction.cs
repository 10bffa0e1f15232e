/*
 * Holds the settings and results for noise detection and reduction built on an Intel IPP noise
 * filter. NoiseMetric is a plain result holder. NoiseReduction keeps a sample rate, 8000 by
 * default, and an attenuation level, Normal by default. Setting the level while initialized pushes
 * the matching IPP level into the reduction state. Deinit frees the two IPP-allocated states only
 * when isInitialized is set, and Dispose(true) does that at most once.
 */
using System;
using System.Runtime.ExceptionServices;

using Intel.IPP;
using System.ComponentModel;
using System.Diagnostics;

namespace GarriTor.Wave
{
	public class NoiseMetric
	{
		public bool NoiseDetected { get; set; }

		public double MeanOffset { get; set; }

		public double AveragePower { get; set; }

		public string NoiseLine { get; set; }

		public override string ToString()
		{
			// The text shows only three of the four values; NoiseLine is left out.
			return string.Format("Noise present: {0}, Mean {1}, Power {2}", NoiseDetected, MeanOffset, AveragePower);
		}
	}

	public class NoiseReduction : IDisposable
	{
		/// <summary>
		/// Sample rate expected to evaluate over
		/// </summary>
		public int SampleRate { get; set; }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		NoiseAttenuationLevel _noiseAttenuation;

		/// <summary>
		/// Amount of reduction to apply on reduction
		/// </summary>
		public NoiseAttenuationLevel AttenuationLevel
		{
			get
			{
				return this._noiseAttenuation;
			}
			set
			{
				this._noiseAttenuation = value;
				// Before initialization the level is only stored, since there is no reduction
				// state to update yet.
				if (isInitialized)
				{
					// also reset the reduction engine
					unsafe
					{
						IppsNRLevel reductionLevel;
						switch (value)
						{
							case NoiseAttenuationLevel.None:
								reductionLevel = IppsNRLevel.None;
								break;
							case NoiseAttenuationLevel.Low:
								reductionLevel = IppsNRLevel.Low;
								break;
							case NoiseAttenuationLevel.MediumLow:
								reductionLevel = IppsNRLevel.MediumLow;
								break;
							case NoiseAttenuationLevel.Normal:
								reductionLevel = IppsNRLevel.Normal;
								break;
							case NoiseAttenuationLevel.High:
								reductionLevel = IppsNRLevel.High;
								break;
							case NoiseAttenuationLevel.Automatic:
								reductionLevel = IppsNRLevel.Automatic;
								break;
							// Values outside the named levels fall back to Automatic.
							default:
								reductionLevel = IppsNRLevel.Automatic;
								break;
						}
						GarriTor.Natives.Intel.IPP.IppsFilterNoiseLevel_EC_32f(reductionLevel, this.pNRReductionState);
					}
				}
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		bool isInitialized;
		/// <summary>
		/// Created in the constructor, so Metric starts non-null unless a caller assigns null.
		/// </summary>
		NoiseMetric _noiseMetric;

		/// <summary>
		/// Result of noise analysis
		/// </summary>
		public NoiseMetric Metric
		{
			get
			{
				return this._noiseMetric;
			}
			set
			{
				this._noiseMetric = value;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		double fPower;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		float fMean;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		int iPresent;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		unsafe sbyte* pNRDetectorState;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		unsafe sbyte* pNRReductionState;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		bool m_isDisposed;

		void disposeUnmanaged()
		{
			if (!m_isDisposed)
			{
				this.Deinit();
				m_isDisposed = true;
			}
		}

		unsafe void Deinit()
		{
			// Both states are freed only when initialized; otherwise the pointers are left as they
			// are.
			if (isInitialized)
			{
				GarriTor.Natives.Intel.IPP.IppsFree(pNRReductionState);
				GarriTor.Natives.Intel.IPP.IppsFree(pNRDetectorState);
				// The pointers are nulled after IppsFree so they no longer refer to released
				// memory.
				pNRReductionState = null;
				pNRDetectorState = null;
			}
		}

		public NoiseReduction()
		{
			m_isDisposed = false;
			this._noiseMetric = new NoiseMetric();
			// isInitialized is false before the level is set below, so the setter stores Normal
			// without touching native state.
			this.isInitialized = false;
			this.SampleRate = 8000;
			this.AttenuationLevel = NoiseAttenuationLevel.Normal;
			DelegateInvocation.Invoke();
		}

		~NoiseReduction()
		{
			Dispose(false);
		}

		/// <summary>
		/// Gives the same mapping as the AttenuationLevel setter, unknown values included.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		IppsNRLevel Translate(NoiseAttenuationLevel level)
		{
			switch (level)
			{
				case NoiseAttenuationLevel.None:
					return IppsNRLevel.None;
				case NoiseAttenuationLevel.Low:
					return IppsNRLevel.Low;
				case NoiseAttenuationLevel.MediumLow:
					return IppsNRLevel.MediumLow;
				case NoiseAttenuationLevel.Normal:
					return IppsNRLevel.Normal;
				case NoiseAttenuationLevel.High:
					return IppsNRLevel.High;
				case NoiseAttenuationLevel.Automatic:
					return IppsNRLevel.Automatic;
				default:
					return IppsNRLevel.Automatic;
			}
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose( bool disposing)
 		{
			if (disposing)
			{
				// The explicit path goes through the m_isDisposed guard, so a second Dispose does
				// nothing.
				this.disposeUnmanaged();
			}
			else
			{
				// The finalizer path calls Deinit directly, skipping the guard.
				this.Deinit();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
