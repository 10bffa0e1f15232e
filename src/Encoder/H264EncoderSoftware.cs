/*
 * Wraps the software native H.264 encoder, built on H264Encoder, for the shared encoder base.
 * Construction allocates the native encoder and sets the codec to AVC, disposing the base if a
 * step throws. Transform passes the encoder on as IBaseVideoEncoder. Release runs Deinit, guarded
 * by the disposed flag on the explicit path, and always finishes in the base's Dispose.
 */
using System.Text;
using System.Runtime.ExceptionServices;

using global::Encoder;
using Intel.IPP;
using GarriTor.Rtp;
using System.Diagnostics;
using System.ComponentModel;

namespace GarriTor.Encoder
{
	// summary>
	// AVC MPEG-4 Part 10/ITU-T-H.264 encoder
	// </summary>
	internal partial class H264EncoderSoftware : APVideoEncoderBase
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		unsafe global::Encoder.H264Encoder* encoder;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		H264FrameCreator fc;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		bool isInitialized;

		public unsafe H264EncoderSoftware()
		{
			// load native code
			bool complete = false;
			try
			{
				isInitialized = false;

				this.encoder = (global::Encoder.H264Encoder *)NewUnmanaged<global::Encoder.H264Encoder>();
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
			// Guarded by the disposed flag rather than a field of its own, so a second Dispose
			// skips Deinit.
			if (!disposed)
			{
				this.Deinit();
				disposed = true;
			}
		}

		public override unsafe CodecOperationStatus Transform(GarriTor.MediaBuffer<byte> inputBuffer)
		{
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
