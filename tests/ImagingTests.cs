/*
 * Checks the conversions between picture buffers and System.Drawing bitmaps, and RGB24 to NV12 and
 * back against fixed BT.601 values. It also checks that FaceDetector and ObjectTracker build their
 * native structures. NativeOf reads a wrapper's private impl pointer through a one-off IL method,
 * and the unsafe class then dereferences it to inspect the native fields.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Drawing.Imaging;
using System.Reflection;
using System.Reflection.Emit;
using GarriTor;
using GarriTor.Imaging;
using Xunit;

namespace GarriTor.Tests
{
    public unsafe class ImagingTests
    {
        // Mono's FieldInfo.GetValue misreads pointer fields, so the wrapper's native is read by a ldfld.
        private static void* NativeOf(object wrapper)
        {
            // skipVisibility is true, so the method can load a private field of another type.
            var method = new DynamicMethod("impl", typeof(IntPtr), new[] { typeof(object) }, typeof(ImagingTests).Module, true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            // The field named "impl" is looked up on the wrapper's runtime type as a non-public
            // instance field.
            il.Emit(OpCodes.Ldfld, wrapper.GetType().GetField("impl", BindingFlags.NonPublic | BindingFlags.Instance));
            il.Emit(OpCodes.Ret);
            return (void*)(IntPtr)method.Invoke(null, new[] { wrapper });
        }

        // A 4-pixel-wide picture: its rows fill the bitmap's 4-byte-aligned rows exactly.
        [Theory]
        [InlineData(3)]
        [InlineData(4)]
        public void PictureBecomesBitmapWithTheSamePixels(int bytesPerPixel)
        {
            // A width of 4 makes rows of 12 or 16 bytes, both multiples of 4.
            var picture = new PictureMediaBuffer(4 * 2 * bytesPerPixel) { Width = 4, Height = 2 };
            byte[] b = picture.Buffer.Array;
            for (int i = 0; i < b.Length; i++)
                b[i] = bytesPerPixel == 4 && i % 4 == 3 ? (byte)255 : (byte)(i * 37);
            using (Bitmap bmp = bytesPerPixel == 3 ? picture.Rgb24ToBitmap() : picture.ArgbToBitmap())
            {
                for (int y = 0; y < 2; y++)
                    for (int x = 0; x < 4; x++)
                    {
                        int p = (y * 4 + x) * bytesPerPixel;
                        // Bytes are stored B, G, R: pixel 0 has b[0] = 0, b[1] = 37, b[2] = 74,
                        // which gives R 74, G 37, B 0.
                        Assert.Equal(Color.FromArgb(b[p + 2], b[p + 1], b[p]).ToArgb(), bmp.GetPixel(x, y).ToArgb());
                    }
            }
            // A null source gives a null bitmap rather than an exception.
            Assert.Null(bytesPerPixel == 3 ? ImageTools.Rgb24ToBitmap(null, 4, 2) : ImageTools.ArgbToBitmap(null, 4, 2));
        }

        // 5 pixels a row: 15 bytes packed, 16 in a bitmap row, both ways.
        [Fact]
        public void OddWidthBitmapBecomesTightlyPackedRgb24AndBack()
        {
            Color[] colours = Enumerable.Range(0, 15).Select(i => Color.FromArgb(i * 17, 255 - i * 9, i * 5 + 3)).ToArray();
            using (var bmp = new Bitmap(5, 3, PixelFormat.Format24bppRgb))
            {
                for (int i = 0; i < 15; i++)
                    bmp.SetPixel(i % 5, i / 5, colours[i]);
                PictureMediaBuffer picture = bmp.BitmapToRgb24();
                Assert.IsType<Rgb24PictureMediaBuffer>(picture);
                Assert.Equal(new[] { 5, 3, 15 }, new[] { picture.Width, picture.Height, picture.Stride });
                Assert.Equal(PictureFormat.Rgb24, picture.Format);
                for (int i = 0; i < 15; i++)
                    Assert.Equal(new[] { colours[i].B, colours[i].G, colours[i].R }, picture.Buffer.ToArray().Skip(i * 3).Take(3));
                using (Bitmap back = picture.Rgb24ToBitmap())
                    for (int i = 0; i < 15; i++)
                        Assert.Equal(colours[i].ToArgb(), back.GetPixel(i % 5, i / 5).ToArgb());
            }
            // Only 24-bit RGB bitmaps are accepted; a 32-bit ARGB one throws.
            using (var bmp = new Bitmap(3, 2, PixelFormat.Format32bppArgb))
                Assert.Throws<InvalidOperationException>(() => bmp.BitmapToRgb24());
        }

        // Six 2x2 blocks of one colour each (bytes B, G, R) with their BT.601 Y, U and V.
        private static readonly int[][] Colours =
        {
            new[] { 255, 0, 0, 81, 90, 240 }, new[] { 0, 255, 0, 145, 54, 34 }, new[] { 0, 0, 255, 41, 240, 110 },
            new[] { 255, 255, 255, 235, 128, 128 }, new[] { 0, 0, 0, 16, 128, 128 }, new[] { 255, 255, 0, 210, 16, 146 },
        };

        [Fact]
        public void Nv12HasKnownYuvAndConvertsBackWithinTolerance()
        {
            const int w = 6, h = 4;
            var rgb = new Rgb24PictureMediaBuffer(w * h * 3) { Width = w, Height = h, Stride = w * 3, StartTime = TimeSpan.FromSeconds(1) };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    for (int c = 0; c < 3; c++)
                        rgb.Buffer.Array[y * w * 3 + x * 3 + c] = (byte)Colours[y / 2 * 3 + x / 2][2 - c];
            Nv12PictureMediaBuffer nv12 = rgb.Rgb24ToNv12();
            Assert.Equal(new[] { w, h, w }, new[] { nv12.Width, nv12.Height, nv12.Stride });
            // The 24-byte Y plane plus 12 bytes of interleaved U and V make 36.
            Assert.Equal(w * h * 3 / 2, nv12.Buffer.Count);
            Assert.Equal(rgb.StartTime, nv12.StartTime);
            byte[] yuv = nv12.Buffer.ToArray();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int[] expected = Colours[y / 2 * 3 + x / 2];
                    Assert.Equal(expected[3], yuv[y * w + x]);
                    // The UV plane starts at w * h; each 2 x 2 block shares one U, V pair. Pixel
                    // (3, 1) reads U at 24 + 0 + 2 = 26 and V at 27.
                    Assert.Equal(expected[4], yuv[w * h + y / 2 * w + x / 2 * 2]);
                    Assert.Equal(expected[5], yuv[w * h + y / 2 * w + x / 2 * 2 + 1]);
                }
            Rgb24PictureMediaBuffer back = nv12.Nv12ToRgb24();
            Assert.Equal(new[] { w, h, w * 3 }, new[] { back.Width, back.Height, back.Stride });
            for (int i = 0; i < w * h * 3; i++)
                Assert.InRange(back.Buffer.Array[i] - rgb.Buffer.Array[i], -2, 2);
        }

        [Fact]
        public void FaceDetectorHoldsItsNativeDetectorUntilDisposed()
        {
            var detector = new FaceDetector();
            // Construction creates the native detector; the two Dispose calls then show that a
            // second Dispose does not throw.
            Assert.True(((InternalFaceDetection*)NativeOf(detector))->Detector != null);
            detector.Dispose();
            detector.Dispose();
        }

        [Fact]
        public void ObjectTrackerHandsItsSettingsToTheNativeTracker()
        {
            var tracker = new ObjectTracker();
            var settings = new ObjectTrackerConfiguration { FilterSize = 31, NumScaleLevels = 33, ScaleWindowSize = 5, RegularizerSpace = 0.01f,
                NuSpace = 0.075f, RegularizerScale = 0.02f, NuScale = 0.25f, ScalePyramidAlpha = 1.02f };
            Assert.True(tracker.Init(settings));
            // The settings must be copied field for field into the native tracker struct.
            ImageProcessing.ObjectTrackingNative* native = ((InternalObjectTracker*)NativeOf(tracker))->Tracker;
            Assert.Equal(new uint[] { 31, 33, 5 }, new[] { native->FilterSize, native->NumScaleLevels, native->ScaleWindowSize });
            Assert.Equal(new[] { 0.01f, 0.075f, 0.02f, 0.25f, 1.02f },
                new[] { native->RegularizerSpace, native->NuSpace, native->RegularizerScale, native->NuScale, native->ScalePyramidAlpha });
            tracker.Dispose();
            tracker.Dispose();
        }
    }
}
