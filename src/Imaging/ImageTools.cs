using System;
using System.Linq;
using System.Drawing.Imaging;
using GarriTor.Helpers;
using System.Drawing;
using System.Runtime.InteropServices;
using GarriTor.Decoder;

using Intel.IPP;

namespace GarriTor.Imaging
{
	public static class ImageTools
	{
		static ImageTools()
		{
			// IPP must be initialised once before any conversion in this class uses it.
			GarriTor.Natives.Intel.IPP.IppStaticInit();
			DelegateInvocation.Invoke();
		}

		/// <summary>
		/// Convert a GarriTor.Rgb24PictureMediaBuffer to a System.Drawing.Bitmap
		/// </summary>
		public static Bitmap Rgb24ToBitmap(this PictureMediaBuffer inputBuffer)
		{
			return Rgb24ToBitmap(inputBuffer, inputBuffer.Width, inputBuffer.Height);
		}

		public static Bitmap Rgb24ToBitmap(MediaBuffer<byte> input, int width, int height)
		{
			// A null buffer gives a null bitmap, not an exception.
			if (input == null)
			{
				return null;
			}

			// The bytes are copied straight to Scan0 with no per-row handling. This matches only
			// when the input's row layout equals the bitmap stride, e.g. width 640 gives 1920
			// bytes per row, already a multiple of 4.
			var bmp = new Bitmap(width, height,PixelFormat.Format24bppRgb);
			var bitmapData = bmp.LockBits(
				new Rectangle(0, 0, bmp.Width, bmp.Height), 
				ImageLockMode.ReadWrite,
				bmp.PixelFormat);
			IntPtr bitmapObjectLocation = bitmapData.Scan0;
			// The copy length comes from the buffer, so the buffer must not be larger than the
			// locked bitmap memory.
			Marshal.Copy(input.Buffer.Array, input.Buffer.Offset, bitmapObjectLocation, input.Buffer.Count);
			bmp.UnlockBits(bitmapData);
			return bmp;
		}

		/// <summary>
		/// Convert a GarriTor.ArgbPictureMediaBuffer to a System.Drawing.Bitmap
		/// </summary>
		public static Bitmap ArgbToBitmap(this PictureMediaBuffer inputBuffer)
		{
			return ArgbToBitmap(inputBuffer, inputBuffer.Width, inputBuffer.Height);
		}

		public static Bitmap ArgbToBitmap(MediaBuffer<byte> input, int width, int height)
		{
			if (input == null)
			{
				return null;
			}

			// Four bytes per pixel means each row is always 4-byte aligned, so a tightly packed
			// buffer lines up with the stride.
			var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
			var bitmapData = bmp.LockBits(
				new Rectangle(0, 0, bmp.Width, bmp.Height),
				ImageLockMode.ReadWrite,
				bmp.PixelFormat);
			IntPtr bitmapObjectLocation = bitmapData.Scan0;
			Marshal.Copy(input.Buffer.Array, input.Buffer.Offset, bitmapObjectLocation, input.Buffer.Count);
			bmp.UnlockBits(bitmapData);
			return bmp;
		}

		/// <summary>
		/// Convert a System.Drawing.Bitmap to a GarriTor.Rgb24PictureMediaBuffer
		/// </summary>
		public static PictureMediaBuffer BitmapToRgb24(this Bitmap inputBuffer)
		{
			Precondition.Evaluate(inputBuffer.PixelFormat == PixelFormat.Format24bppRgb, "BitmapToRgb24 bitmap pixel format must be 24-bit");
			// Tightly packed: 100x50 gives 100*50*3 = 15000 bytes, with Stride 300.
			var retval = new Rgb24PictureMediaBuffer(inputBuffer.Width * inputBuffer.Height * 3);
			retval.Width = inputBuffer.Width;
			retval.Height = inputBuffer.Height;
			retval.Stride = inputBuffer.Width * 3;
			retval.Format = PictureFormat.Rgb24;
			var copyRect = new Rectangle(0, 0, inputBuffer.Width, inputBuffer.Height);
			var bitmapDataObject = inputBuffer.LockBits(copyRect, ImageLockMode.ReadWrite, inputBuffer.PixelFormat);
			// Copies one block from Scan0. A GDI+ row is padded to 4 bytes (width 101 gives 304,
			// not 303), so odd widths skew the rows.
			Marshal.Copy(bitmapDataObject.Scan0, retval.Buffer.Array, 0, retval.Buffer.Count);
			inputBuffer.UnlockBits(bitmapDataObject);
			return retval;
		}

		/// <summary>
		/// Converts a GarriTor.Rgb24PictureMediaBuffer to a GarriTor.Nv12PictureMediaBuffer
		/// </summary>
		public static Nv12PictureMediaBuffer Rgb24ToNv12(this Rgb24PictureMediaBuffer inputBuffer)
		{
			throw new Exception("Not yet implemented");
		}

		/// <summary>
		/// Converts a GarriTor.Nv12PictureMediaBuffer to a GarriTor.Rgb24PictureMediaBuffer
		/// </summary>
		public static Rgb24PictureMediaBuffer Nv12ToRgb24(this Nv12PictureMediaBuffer inputBuffer)
		{
			throw new Exception("Not yet implemented");
		}
	}
}
