/*
 * Wraps a native MPEG-4 Part 2 encoder for the shared encoder base. The constructor allocates it
 * and sets the codec to MPEG4, disposing the base if any step throws. Transform passes the native
 * encoder to the base as IBaseVideoEncoder. Release runs Deinit, once on the explicit path through
 * m_isDisposed, and always finishes with the base's Dispose.
 */
using System.Text;
using System.Runtime.ExceptionServices;
using System.ComponentModel;

using Encoder;
using Intel.IPP;
using System.Diagnostics;

namespace GarriTor.Encoder
{
	/// <summary>
	/// Encoder for MPEG-4 Part 2 video.
	/// </summary>
	public partial class MPEG4Encoder : APVideoEncoderBase
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		unsafe global::Encoder.MPEG4Encoder *encoder;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		bool m_isDisposed;

		public unsafe MPEG4Encoder()
		{
			m_isDisposed = false;

			// load native code
			bool complete = false;
			try
			{
				this.encoder = (global::Encoder.MPEG4Encoder *)NewUnmanaged<global::Encoder.MPEG4Encoder>();
				this.Codec = Codec.MPEG4;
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
				// The finalizer path skips the m_isDisposed guard and calls Deinit directly, still
				// releasing the base in finally.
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
