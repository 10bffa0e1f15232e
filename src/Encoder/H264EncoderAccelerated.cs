/*
 * Wraps a native H.264 encoder for the shared encoder base. The constructor allocates the native
 * encoder and marks the codec as AVC; if any step throws, it disposes the base. Transform hands
 * the native encoder to the base through its common video-encoder interface. Dispose(true) runs
 * Deinit once through m_isDisposed, and the finalizer path runs Deinit directly; both end in the
 * base's Dispose even if Deinit throws.
 */
using System.Text;
using System.Runtime.ExceptionServices;

using Encoder;
using Intel.IPP;
using GarriTor.Rtp;
using System.Diagnostics;
using System.ComponentModel;

namespace GarriTor.Encoder
{
	// summary>
	// AVC MPEG-4 Part 10/ITU-T-H.264 encoder
	// </summary>
	partial class H264EncoderAccelerated : APVideoEncoderBase
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		unsafe global::Encoder.H264Encoder2* encoder;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		H264FrameCreator fc;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		bool m_isDisposed;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		bool isInitialized;

		public unsafe H264EncoderAccelerated()
		{
			m_isDisposed = false;

			// load native code
			bool complete = false;
			try
			{
				isInitialized = false;

				this.encoder = (global::Encoder.H264Encoder2 *)NewUnmanaged<global::Encoder.H264Encoder2>();
				this.Codec = Codec.AVC;
				fc = null;
				DelegateInvocation.Invoke();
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
			// The native pointer is passed as IBaseVideoEncoder so the base overload can drive it
			// without knowing the concrete type.
			return Transform((global::Encoder.IBaseVideoEncoder*)encoder, inputBuffer);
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
