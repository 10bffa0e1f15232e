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

			var bmp = new Bitmap(width, height,PixelFormat.Format24bppRgb);
			var bitmapData = bmp.LockBits(
				new Rectangle(0, 0, bmp.Width, bmp.Height), 
				ImageLockMode.ReadWrite,
				bmp.PixelFormat);
			IntPtr bitmapObjectLocation = bitmapData.Scan0;
			// The input is tightly packed (Width*3 bytes a row); a bitmap row is padded to 4 bytes
			// (width 5 gives 16, not 15), so rows are copied one by one.
			for (int y = 0; y < height; y++)
				Marshal.Copy(input.Buffer.Array, input.Buffer.Offset + y * width * 3, bitmapObjectLocation + y * bitmapData.Stride, width * 3);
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
			// A GDI+ row is padded to 4 bytes (width 101 gives 304, not 303), so rows are copied
			// one by one.
			for (int y = 0; y < inputBuffer.Height; y++)
				Marshal.Copy(bitmapDataObject.Scan0 + y * bitmapDataObject.Stride, retval.Buffer.Array, y * retval.Stride, retval.Stride);
			inputBuffer.UnlockBits(bitmapDataObject);
			return retval;
		}

		/// <summary>
		/// Converts a GarriTor.Rgb24PictureMediaBuffer to a GarriTor.Nv12PictureMediaBuffer
		/// </summary>
		public static Nv12PictureMediaBuffer Rgb24ToNv12(this Rgb24PictureMediaBuffer inputBuffer)
		{
			// BT.601, studio range. A pixel's bytes are B, G, R, as in a 24-bit Bitmap; U and V
			// are the means over each 2x2 block (width and height are even).
			int width = inputBuffer.Width, height = inputBuffer.Height, stride = inputBuffer.Stride;
			var retval = new Nv12PictureMediaBuffer(width * height * 3 / 2) { Width = width, Height = height, Stride = width };
			retval.CopyMetaDataFrom(inputBuffer);
			byte[] rgb = inputBuffer.Buffer.Array, yuv = retval.Buffer.Array;
			for (int y = 0; y < height; y += 2)
				for (int x = 0; x < width; x += 2)
				{
					double u = 0, v = 0;
					for (int i = 0; i < 4; i++)
					{
						int p = inputBuffer.Buffer.Offset + (y + i / 2) * stride + (x + i % 2) * 3;
						double b = rgb[p], g = rgb[p + 1], r = rgb[p + 2];
						yuv[(y + i / 2) * width + x + i % 2] = (byte)Math.Round(16 + 0.256788 * r + 0.504129 * g + 0.097906 * b);
						u += -0.148223 * r - 0.290993 * g + 0.439216 * b;
						v += 0.439216 * r - 0.367788 * g - 0.071427 * b;
					}
					int c = width * height + y / 2 * width + x;
					yuv[c] = (byte)Math.Round(128 + u / 4);
					yuv[c + 1] = (byte)Math.Round(128 + v / 4);
				}
			return retval;
		}

		/// <summary>
		/// Converts a GarriTor.Nv12PictureMediaBuffer to a GarriTor.Rgb24PictureMediaBuffer
		/// </summary>
		public static Rgb24PictureMediaBuffer Nv12ToRgb24(this Nv12PictureMediaBuffer inputBuffer)
		{
			// The inverse of Rgb24ToNv12's BT.601; the Y plane and the U, V plane are Stride apart.
			int width = inputBuffer.Width, height = inputBuffer.Height, stride = inputBuffer.Stride;
			var retval = new Rgb24PictureMediaBuffer(width * height * 3) { Width = width, Height = height, Stride = width * 3 };
			retval.CopyMetaDataFrom(inputBuffer);
			byte[] yuv = inputBuffer.Buffer.Array, rgb = retval.Buffer.Array;
			Func<double, byte> clamp = value => (byte)Math.Round(Math.Max(0, Math.Min(255, value)));
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					int c = inputBuffer.Buffer.Offset + height * stride + y / 2 * stride + (x & ~1);
					double l = 1.164384 * (yuv[inputBuffer.Buffer.Offset + y * stride + x] - 16), d = yuv[c] - 128, e = yuv[c + 1] - 128;
					int p = y * width * 3 + x * 3;
					rgb[p] = clamp(l + 2.017232 * d);
					rgb[p + 1] = clamp(l - 0.391762 * d - 0.812968 * e);
					rgb[p + 2] = clamp(l + 1.596027 * e);
				}
			return retval;
		}
	}
}
