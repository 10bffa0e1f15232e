// Stand-in for the native video capture (a camera and the system's capture interface), which
// these machines lack. Two virtual cameras with several formats each. A started camera makes a
// moving test pattern on its own thread at the chosen frame interval, keeps the newest frame for
// ReadFrame and calls the registered sample callback through its function pointer.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace GarriTor.Devices
{
    internal static unsafe class VideoCaptureApi
    {
        private sealed class Format
        {
            public int Width, Height, FrameInterval;
            public string SubType;

            public Format(int width, int height, int framesPerSecond, string subType)
            {
                Width = width;
                Height = height;
                FrameInterval = (int)(TimeSpan.TicksPerSecond / framesPerSecond);
                SubType = subType;
            }
        }

        private sealed class Camera
        {
            public string Name, DisplayName;
            public Format[] Formats;
        }

        private static readonly Camera[] Cameras =
        {
            new Camera { Name = "virtual-camera-1", DisplayName = "Virtual Camera 1", Formats = new[] {
                new Format(640, 480, 30, "RGB24"), new Format(320, 240, 30, "RGB24"), new Format(640, 480, 30, "YUY2"),
                new Format(320, 240, 30, "NV12"), new Format(160, 120, 15, "RGB24") } },
            new Camera { Name = "virtual-camera-2", DisplayName = "Virtual Camera 2", Formats = new[] {
                new Format(352, 288, 25, "NV12"), new Format(352, 288, 25, "YUY2"), new Format(176, 144, 25, "RGB24") } },
        };

        /// <summary>
        /// What one native device holds.
        /// </summary>
        private sealed class Device
        {
            public readonly object Lock = new object();
            public bool Enumerated;
            public Camera Camera;
            public Format Format;
            public int FrameInterval;
            public IntPtr Callback;
            public Thread Thread;
            public bool Running;
            public byte[] Frame;
            public long Sequence, Read;
        }

        private static Device Of(VideoCaptureDevice.Internal* p)
        {
            return (Device)GCHandle.FromIntPtr((IntPtr)p->Device).Target;
        }

        public static VideoCaptureDevice.Internal* New()
        {
            var p = Module1.@new<VideoCaptureDevice.Internal>();
            p->Device = (long)GCHandle.ToIntPtr(GCHandle.Alloc(new Device()));
            return p;
        }

        public static void Destroy(VideoCaptureDevice.Internal* p)
        {
            if (p->Device == 0)
                return;
            Stop(p);
            GCHandle.FromIntPtr((IntPtr)p->Device).Free();
            p->Device = 0;
        }

        public static void delete(VideoCaptureDevice.Internal* p)
        {
            Module1.delete(p);
        }

        public static int EnumerateDevices(VideoCaptureDevice.Internal* p)
        {
            Of(p).Enumerated = true;
            return Cameras.Length;
        }

        public static string GetDeviceName(int index, VideoCaptureDevice.Internal* p)
        {
            return Cameras[index].Name;
        }

        public static string GetDeviceDisplayName(int index, VideoCaptureDevice.Internal* p)
        {
            return Cameras[index].DisplayName;
        }

        /// <summary>
        /// Opens an enumerated camera by name; a running capture stops first.
        /// </summary>
        public static bool SelectDevice(string name, VideoCaptureDevice.Internal* p)
        {
            Device d = Of(p);
            Camera camera = d.Enumerated ? Array.Find(Cameras, c => c.Name == name) : null;
            if (camera == null)
                return false;
            Stop(p);
            d.Camera = camera;
            d.Format = null;
            return true;
        }

        public static int GetFormatCount(VideoCaptureDevice.Internal* p)
        {
            Device d = Of(p);
            return d.Camera == null ? 0 : d.Camera.Formats.Length;
        }

        public static void GetFormat(int id, out int width, out int height, out int frameInterval, out string subType, VideoCaptureDevice.Internal* p)
        {
            Format f = Of(p).Camera.Formats[id];
            width = f.Width;
            height = f.Height;
            frameInterval = f.FrameInterval;
            subType = f.SubType;
        }

        /// <summary>
        /// Chooses a format of the open camera and the frame interval (100 ns units); a running
        /// capture goes on in the new format.
        /// </summary>
        public static bool SelectDeviceFormat(int id, int frameInterval, VideoCaptureDevice.Internal* p)
        {
            Device d = Of(p);
            if (d.Camera == null || id < 0 || id >= d.Camera.Formats.Length || frameInterval <= 0)
                return false;
            bool running = d.Running;
            Stop(p);
            d.Format = d.Camera.Formats[id];
            d.FrameInterval = frameInterval;
            return !running || Start(p);
        }

        public static bool Start(VideoCaptureDevice.Internal* p)
        {
            Device d = Of(p);
            lock (d.Lock)
            {
                if (d.Format == null)
                    return false;
                if (d.Running)
                    return true;
                d.Running = true;
                d.Read = d.Sequence;
            }
            d.Thread = new Thread(() => Run(d, d.Format, d.FrameInterval)) { IsBackground = true, Name = "virtual camera" };
            d.Thread.Start();
            return true;
        }

        public static void Stop(VideoCaptureDevice.Internal* p)
        {
            Device d = Of(p);
            lock (d.Lock)
            {
                d.Running = false;
                Monitor.PulseAll(d.Lock);
            }
            // A sample handler that stops the capture runs on the capture thread itself.
            if (d.Thread != null && d.Thread != Thread.CurrentThread)
                d.Thread.Join();
        }

        /// <summary>
        /// Virtual cameras are never unplugged.
        /// </summary>
        public static bool IsCaptureDeviceLost(VideoCaptureDevice.Internal* p)
        {
            return false;
        }

        public static void OnSampleAvailableAdd(VideoCaptureDevice.Internal* p, VideoCaptureCallbackDelegate callback)
        {
            SetCallback(Of(p), callback);
        }

        public static void OnSampleAvailableRemove(VideoCaptureDevice.Internal* p, VideoCaptureCallbackDelegate callback)
        {
            SetCallback(Of(p), callback);
        }

        /// <summary>
        /// Only the function pointer is kept, as a native library would: the caller keeps the
        /// delegate alive. Null removes the callback.
        /// </summary>
        private static void SetCallback(Device d, VideoCaptureCallbackDelegate callback)
        {
            lock (d.Lock)
            {
                d.Callback = callback == null ? IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(callback);
            }
        }

        /// <summary>
        /// A copy of the first frame newer than the last one read, waiting up to timeout
        /// milliseconds; null when the camera is not running or no frame comes.
        /// </summary>
        public static byte[] ReadFrame(int timeout, VideoCaptureDevice.Internal* p)
        {
            Device d = Of(p);
            Stopwatch clock = Stopwatch.StartNew();
            lock (d.Lock)
            {
                while (d.Running && d.Sequence == d.Read)
                {
                    long left = timeout - clock.ElapsedMilliseconds;
                    if (left <= 0)
                        return null;
                    Monitor.Wait(d.Lock, (int)left);
                }
                if (!d.Running)
                    return null;
                d.Read = d.Sequence;
                return (byte[])d.Frame.Clone();
            }
        }

        private static void Run(Device d, Format format, int frameInterval)
        {
            Stopwatch clock = Stopwatch.StartNew();
            for (long n = 0; ; n++)
            {
                byte[] frame = Pattern(format, n);
                IntPtr callback;
                lock (d.Lock)
                {
                    if (!d.Running)
                        return;
                    d.Frame = frame;
                    d.Sequence++;
                    callback = d.Callback;
                    Monitor.PulseAll(d.Lock);
                }
                if (callback != IntPtr.Zero)
                {
                    var sink = (VideoCaptureCallbackDelegate)Marshal.GetDelegateForFunctionPointer(callback, typeof(VideoCaptureCallbackDelegate));
                    fixed (byte* data = frame)
                    {
                        sink((IntPtr)data, frame.Length);
                    }
                }
                long next = (n + 1) * frameInterval / TimeSpan.TicksPerMillisecond;
                lock (d.Lock)
                {
                    while (d.Running && clock.ElapsedMilliseconds < next)
                        Monitor.Wait(d.Lock, (int)Math.Max(1, next - clock.ElapsedMilliseconds));
                }
            }
        }

        /// <summary>
        /// Eight colour bars (RGB24, stored blue, green, red; a bar eight pixels wide in the
        /// inverse colours) or a brightness ramp (NV12, YUY2; the bar white). The bar moves right
        /// by four pixels a frame.
        /// </summary>
        private static byte[] Pattern(Format f, long n)
        {
            int w = f.Width, h = f.Height, bar = (int)(n * 4 % w);
            byte[] frame = new byte[f.SubType == "RGB24" ? w * h * 3 : f.SubType == "NV12" ? w * h * 3 / 2 : w * h * 2];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    bool inBar = x >= bar && x < bar + 8;
                    int band = 7 - x * 8 / w;
                    byte luma = (byte)(inBar ? 235 : 16 + x * 219 / w);
                    switch (f.SubType)
                    {
                        case "RGB24":
                            int i = (y * w + x) * 3;
                            frame[i] = (byte)(inBar != ((band & 1) != 0) ? 255 : 0);
                            frame[i + 1] = (byte)(inBar != ((band & 4) != 0) ? 255 : 0);
                            frame[i + 2] = (byte)(inBar != ((band & 2) != 0) ? 255 : 0);
                            break;
                        case "NV12":
                            frame[y * w + x] = luma;
                            break;
                        default:
                            frame[(y * w + x) * 2] = luma;
                            frame[(y * w + x) * 2 + 1] = 128;
                            break;
                    }
                }
            }
            if (f.SubType == "NV12")
            {
                for (int i = w * h; i < frame.Length; i++)
                    frame[i] = 128;
            }
            return frame;
        }
    }
}
