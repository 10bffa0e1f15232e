using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GarriTor.Devices
{
    /// <summary>
    /// Called by the native capture with each sample (its bytes, in the selected format) while
    /// OnSampleAvailable has handlers.
    /// </summary>
    public delegate void VideoCaptureCallbackDelegate(IntPtr data, int length);

    public partial class VideoCaptureDevice
    {
        /// <summary>
        /// The native capture device; what it holds is VideoCaptureApi's.
        /// </summary>
        public struct Internal
        {
            internal long Device;
        }

        /// <summary>
        /// Creates the native device. The sample callback is pinned for the device's lifetime,
        /// because the native side keeps only its function pointer.
        /// </summary>
        public unsafe VideoCaptureDevice()
        {
            DelegateInvocation.Invoke();
            this.videoCaptureCallbackFunction = new VideoCaptureCallbackDelegate(this.OnNativeSample);
            this.videoCaptureCallbackFunctionHandle = GCHandle.Alloc(this.videoCaptureCallbackFunction);
            this.pimpl = VideoCaptureApi.New();
        }

        ~VideoCaptureDevice()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// The pinned callback, which the OnSampleAvailable accessors hand to the native side.
        /// </summary>
        private VideoCaptureCallbackDelegate nativeVideoCaptureCallback
        {
            get { return this.videoCaptureCallbackFunction; }
        }

        private unsafe List<VideoCaptureDeviceInformation> GetDeviceList()
        {
            var devices = new List<VideoCaptureDeviceInformation>();
            int count = VideoCaptureApi.EnumerateDevices(pimpl);
            for (int i = 0; i < count; i++)
            {
                devices.Add(new VideoCaptureDeviceInformation(VideoCaptureApi.GetDeviceName(i, pimpl), VideoCaptureApi.GetDeviceDisplayName(i, pimpl)));
            }
            devicelistQueried = true;
            return devices;
        }

        /// <summary>
        /// Opens the device (stopping a running capture) and gives its formats; in BasicMode only
        /// those whose samples are a picture format of this library (RGB24, NV12). Null when the
        /// device cannot be opened.
        /// </summary>
        public unsafe List<VideoCaptureDeviceFormat> SelectDevice(VideoCaptureDeviceInformation info)
        {
            // The native side opens only devices it has enumerated.
            if (!devicelistQueried)
            {
                GetDeviceList();
            }
            if (info == null || !VideoCaptureApi.SelectDevice(info.Name, pimpl))
            {
                return null;
            }
            selectedDevice = info;
            selectedFormat = null;
            bufferedFrame = null;
            devName_ = info.Name;
            devDisplayName_ = info.DisplayName;

            var formats = new List<VideoCaptureDeviceFormat>();
            int count = VideoCaptureApi.GetFormatCount(pimpl);
            for (int id = 0; id < count; id++)
            {
                int width, height, frameInterval;
                string subType;
                VideoCaptureApi.GetFormat(id, out width, out height, out frameInterval, out subType, pimpl);
                if (BasicMode && PictureFormatOf(subType) == PictureFormat.Unknown)
                {
                    continue;
                }
                formats.Add(new VideoCaptureDeviceFormat(id, width, height, (float)((double)TimeSpan.TicksPerSecond / frameInterval), subType));
            }
            return formats;
        }

        /// <summary>
        /// Starts capturing in the selected format; frame times count from here. False when no
        /// format is selected.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Start()
        {
            startTime = DateTime.UtcNow;
            return VideoCaptureApi.Start(pimpl);
        }

        /// <summary>
        /// Waits (up to a second) for a sample newer than the last one read; null when the device
        /// is not capturing.
        /// </summary>
        private unsafe MediaBuffer<byte> GetFrameInternal()
        {
            byte[] data = VideoCaptureApi.ReadFrame(1000, pimpl);
            PictureMediaBuffer picture = data == null ? null : ToPicture(data, data.Length);
            if (picture != null)
            {
                framesServed++;
            }
            return picture;
        }

        /// <summary>
        /// Runs on the capture thread: raises OnSampleAvailable with a copy of the sample.
        /// </summary>
        private void OnNativeSample(IntPtr data, int length)
        {
            lock (callbackLockObject)
            {
                byte[] bytes = new byte[length];
                Marshal.Copy(data, bytes, 0, length);
                PictureMediaBuffer sample = ToPicture(bytes, length);
                if (sample == null)
                {
                    return;
                }
                sample.StartTime = DateTime.UtcNow - startTime;
                sample.EndTime = sample.StartTime;
                sampleEventsCount++;
                raise_OnSampleAvailable(this, new VideoCaptureEventArgs { Sample = sample });
            }
        }

        /// <summary>
        /// A sample as a picture of the selected format, or null when its size is not that
        /// format's (a sample of the format being left).
        /// </summary>
        private PictureMediaBuffer ToPicture(byte[] data, int length)
        {
            VideoCaptureDeviceFormat format = selectedFormat;
            if (format == null)
            {
                return null;
            }
            int width = format.Width, height = format.Height;
            PictureMediaBuffer picture;
            switch (PictureFormatOf(format.SubType))
            {
                case PictureFormat.Rgb24:
                    picture = new Rgb24PictureMediaBuffer(width * height * 3) { Stride = width * 3 };
                    break;
                case PictureFormat.Nv12:
                    picture = new Nv12PictureMediaBuffer(width * height * 3 / 2) { Stride = width };
                    break;
                default:
                    picture = new PictureMediaBuffer(length) { Stride = length / height };
                    break;
            }
            if (picture.Buffer.Count != length)
            {
                return null;
            }
            Buffer.BlockCopy(data, 0, picture.Buffer.Array, 0, length);
            picture.Width = width;
            picture.Height = height;
            return picture;
        }

        private static PictureFormat PictureFormatOf(string subType)
        {
            switch (subType)
            {
                case "RGB24": return PictureFormat.Rgb24;
                case "NV12": return PictureFormat.Nv12;
                default: return PictureFormat.Unknown;
            }
        }
    }
}
