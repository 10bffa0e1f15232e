/*
 * Wraps a native MPEG-4 Part 2 decoder and classifies frames by scanning the compressed bytes. The
 * constructor allocates the native decoder and disposes at once if any step throws. Dispose(true)
 * releases once through m_isDisposed and then calls the base, while the finalizer path calls
 * Deinit directly.
 */
using System;
using System.Text;
using System.Runtime.ExceptionServices;

using Intel.IPP;
using Decoder;
using System.Diagnostics;
using System.ComponentModel;

namespace GarriTor.Decoder
{
	/// <summary>
	/// MPEG-4 Part 2 is a video compression format designed to encode digital television and movies. 
	/// </summary>
	public partial class MPEG4Decoder : AVideoDecoderBase, IDisposable
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		unsafe global::Decoder.MPEG4Decoder *decoder;

		[EditorBrowsable(EditorBrowsableState.Never)]
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		bool m_isDisposed;

		public unsafe MPEG4Decoder()
		{
			m_isDisposed = false;

			// load native code
			bool complete = false;
			try
			{
				this.decoder = (global::Decoder.MPEG4Decoder *)NewUnmanaged<global::Decoder.MPEG4Decoder>();
				DelegateInvocation.Invoke();
				complete = true;
			}
			finally
			{
				if (!complete)
				{
					Dispose();
				}
			}
		}

		~MPEG4Decoder()
		{
			Dispose(false);
		}

		void disposeUnmanaged()
		{
			if (!m_isDisposed)
			{
				Deinit();
				m_isDisposed = true;
			}
		}

		public override VideoFrameType Predict(GarriTor.MediaBuffer<byte> inputBuffer)
		{
			int i = 0;
			int j = 2;
			// j always equals i + 2, so each pass compares bytes i to i+3 with 0, 0, 1, 182;
			// stopping below Count - 4 keeps byte i + 4 in range.
			while (i < inputBuffer.Buffer.Count - 4)
			{
				if (inputBuffer.Buffer[i] == 0 && inputBuffer.Buffer[j-1] == 0 && inputBuffer.Buffer[j] == 1 && inputBuffer.Buffer[j+1] == 182)
				{
					// The top two bits of the byte after the pattern choose the type: for 0x40,
					// 0x40 >> 6 is 1, giving P.
					sbyte result = (sbyte)(inputBuffer.Buffer[i + 4] >> 6);
					switch (result)
					{
						case 0:
							return VideoFrameType.I;
						case 1:
							return VideoFrameType.P;
						case 2:
							return VideoFrameType.B;
						case 3:
							return VideoFrameType.S;
						default:
							return VideoFrameType.Unknown;
					}
				}
				i++;
				j++;
			}
			// With no match anywhere, including in buffers of four bytes or fewer, the result is
			// Unknown.
			return VideoFrameType.Unknown;
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose( bool disposing)
 		{
			if (disposing)
			{
				try
				{
					this.disposeUnmanaged();
				}
				finally
				{ 
					base.Dispose();
				}
			}
			else
			{
				this.Deinit();
			}
		}

		public sealed override void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
