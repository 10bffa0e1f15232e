/*
 * Wraps a native HEVC encoder through a two-level allocation: an unmanaged wrapper whose first
 * eight bytes store the address of the native encoder. Transform reads that address and passes it
 * to the base as a 64-bit value. Release runs Deinit, once on the explicit path through
 * m_isDisposed, and always ends in the base's Dispose.
 */
using System.Text;
using System.Runtime.ExceptionServices;

using Encoder;
using Intel.IPP;
using System.Diagnostics;
using System.ComponentModel;

namespace GarriTor.Encoder
{
	/// <summary>
	/// H.265 / MPEG-H Part 2 - ISO/IEC - ITU High Efficiency Video Coding
	/// </summary>
	public partial class H265Encoder : APVideoEncoderBase
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		unsafe InternalH265Encoder *impl;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		bool m_isDisposed;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		bool isInitialized;

		public unsafe H265Encoder()
		{
			m_isDisposed = false;

			// load native code
			bool complete = false;
			try
			{
				// The wrapper is allocated first because its first slot receives the encoder
				// address on the following line.
				this.impl = (InternalH265Encoder*)H265Encoder.NewUnmanaged<InternalH265Encoder>();
				*(long*)impl = (long)H265Encoder.NewUnmanaged<H265EncoderNative>();
				this.Codec = Codec.CODEC_H265;
				complete = true;
			}
			finally
			{
				if (!complete)
				{
					base.Dispose(true);
				}
			}
		}

		void disposeUnmanaged()
		{
			if (!m_isDisposed)
			{
				this.Deinit();
				m_isDisposed = true;
			}
		}

		public override unsafe CodecOperationStatus Transform(GarriTor.MediaBuffer<byte> inputBuffer)
		{
			return Transform(*(long*)impl, inputBuffer);
		}

		[HandleProcessCorruptedStateExceptions]
		protected override void Dispose( bool disposing)
 		{
			if (disposing)
			{
				try
				{
					this.disposeUnmanaged();
				}
				finally 
				{
					base.Dispose( true );
				}
			}
			else
			{
				try
				{
					this.Deinit();
				}
				finally 
				{
					base.Dispose( false );
				}
			}
		}
	}
}
