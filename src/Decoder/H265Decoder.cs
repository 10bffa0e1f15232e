/*
 * Wraps a native HEVC decoder behind a managed decoder object. The constructor allocates a small
 * unmanaged wrapper and stores the address of a separately allocated native decoder in the
 * wrapper's first eight bytes. Init reads that address to set the wavefront worker count and to
 * feed each parameter-set NAL unit from the configuration record. Deinit tears both allocations
 * down in reverse order. Dispose(true) releases once through m_isDisposed and then calls the base,
 * while the finalizer path calls Deinit directly.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.ExceptionServices;
using System.ComponentModel;

using Intel.IPP;
using Decoder;
using System.Diagnostics;
using GarriTor.Container.MP4;
using GarriTor.Encoder;

namespace GarriTor.Decoder
{
	/// <summary>
	/// H.265 / MPEG-H Part 2 - ISO/IEC - ITU High Efficiency Video Coding
	/// </summary>
	public partial class H265Decoder : AVideoDecoderBase, IDisposable
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		bool m_isDisposed;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		unsafe InternalH265Decoder *pimpl;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		H265AccessUnitTool auTool;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		H265Transform transform;

		public unsafe H265Decoder()
		{
			bool complete = false;
			try
			{
				this.pimpl = (InternalH265Decoder*)H265Decoder.NewUnmanaged<InternalH265Decoder>();
				*(long*)pimpl = (long)H265Decoder.NewUnmanaged<global::Decoder.H265Decoder>();
				auTool = new H265AccessUnitTool(null);
				transform = new H265Transform();
				m_isDisposed = false;
				complete = true;
			}
			finally
			{
				if (!complete)
				{
					// A failed constructor disposes at once; the release pass then tolerates a
					// null wrapper or a zero inner pointer.
					Dispose();
				}
			}
		}

		~H265Decoder()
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

		unsafe void Deinit()
		{
			if (pimpl == null)
				return;
			// Reads the decoder address back from the wrapper's first slot; a zero slot skips
			// native teardown and only frees the wrapper.
			global::Decoder.H265Decoder* timpl = (global::Decoder.H265Decoder*)(*(long*)pimpl);
			if (timpl != null)
			{
				DeleteDecoder(timpl);
				DeleteUnmanaged(timpl);
			}
			*(long*)pimpl = 0;
			H265Decoder.DeleteUnmanaged(pimpl);
		}

		public override unsafe VideoDecoderConfiguration Init(VideoDecoderConfiguration configuration)
		{
			base.Init(configuration);
			this.configuration = configuration;
			// The status is set to OK before any parameter set is fed, and nothing below changes
			// it.
			configuration.InitializationStatus = CodecOperationStatus.OK;

			if (configuration is H265VideoDecoderConfiguration)
			{
				H265VideoDecoderConfiguration h265configuration = configuration as H265VideoDecoderConfiguration;
				this.SetWPP((*(long*)pimpl), h265configuration.WppWorkerThreads);
			}
			if (configuration.DecoderSpecificData != null)
			{
				HevcDecoderConfigurationRecord record = HevcDecoderConfigurationRecord.Create(configuration.DecoderSpecificData.ToBinaryRepresentation(DecoderSpecificDataOutputType.AnnexB).Array);
				foreach (var group in record.NalGroups)
				{
					foreach (var nal in group.Nals)
					{
						OffsetBuffer<byte> nalBuffer = nal;
						// The buffer stays pinned until FeedParameterSet returns, so the raw
						// pointer stays valid while native code reads through it.
						IntPtr p = nalBuffer.Pin();
						unsafe
						{
							byte* bufferPointer = (byte*)p.ToPointer();
							this.FeedParameterSet((*(long*)pimpl), bufferPointer, (uint)nalBuffer.Count);
						}
						nalBuffer.Unpin();
					}
				}
			}
			return configuration;
		}

		public override VideoFrameType Predict(GarriTor.MediaBuffer<byte> inputBuffer)
		{
			return VideoFrameType.I;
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
				// On the finalizer path only native memory is released; m_isDisposed is not
				// consulted and base.Dispose is not called.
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
