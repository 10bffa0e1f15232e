/*
 * Captures frames of a selected screen through a native desktop capture object. Callers first pick
 * a device with SelectDevice, which returns that device's formats, then pick a format with
 * SelectCaptureDeviceFormat. GetFrame then grabs that screen area, converts it to an RGB24 buffer,
 * and stamps it with start and end times that continue from the previous frame. When the native
 * capture returns no bitmap, OnAccessLost is raised and null is returned. Disposal ends and frees
 * the native object, and the managed path runs once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using GarriTor.Helpers;
using GarriTor.Imaging;

namespace GarriTor.Devices
{
    public class DesktopCapture : CaptureDevice, IDisposable
    {
        public DesktopCapture()
            : base()
        {
            m_isDisposed = false;
            DelegateInvocation.Invoke();
            unsafe
            {
                // Allocated with the size of its type, which Deinit passes back to Module1.delete.
                // If allocation returns null, pimpl stays null.
                InternalDesktopCapture* pImpl = global::Module1.@new<InternalDesktopCapture>();

                pimpl = pImpl != null ? pImpl->CDesktopCapture_init() : null;
                this.isObjectInitialized = false;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        unsafe InternalDesktopCapture* pimpl;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        bool isObjectInitialized;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        bool m_isDisposed;


        void Cleanup()
        {
            if (!m_isDisposed)
            {
                Deinit();
                m_isDisposed = true;
            }
        }


        /// <summary>
        /// Ends the native capture, then frees the block using the same size it was allocated with.
        /// </summary>
        unsafe void Deinit()
        {
            InternalDesktopCapture* pi = this.pimpl;
            if (pi != null)
            {
                pi->CDesktopCapture_end();
                global::Module1.delete(pi, (ulong)sizeof(InternalDesktopCapture));
            }
        }

        public delegate void DesktopCaptureAccessLostDelegate(object sender);
        public event DesktopCaptureAccessLostDelegate OnAccessLost;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        DateTime previousFrameArrivalTime;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        TimeSpan previousFrameEndTime;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        int numberOfCapturedFrames;


        /// <summary>
        /// The event is copied to a local before the null check, so a handler removed in between
        /// cannot lead to a call on null.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName ]
        protected void raise_OnAccessLost(object sender)
        {
            DesktopCapture.DesktopCaptureAccessLostDelegate d = OnAccessLost;
            if (d != null) d(sender);
        }
        
        public List<ScreenCaptureDeviceInformation> GetDeviceList()
        {
            // Screens are listed through ScreenInformation; the native capture object is not
            // involved.
            return ScreenInformation.GetScreenDevices();
        }

        /// <summary>
        /// Selects a screen capture device
        /// </summary>
        /// <param name="device">A screen capture device information object</param>
        /// <returns>Returns the capture formats supported by the specified device</returns>
        public List<ScreenCaptureDeviceFormat> SelectDevice(ScreenCaptureDeviceInformation device)
        {
            // Stored for GetFrame. A format must still be selected before any frame is produced.
            this.selectedDevice = device;
            
            return ScreenInformation.GetScreenFormats(device);
        }

        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool SelectCaptureDeviceFormat(ScreenCaptureDeviceFormat format)
        {
            // The format is stored without being checked against the selected device, so this
            // always returns true.
            this.selectedFormat = format;
            return true;
        }

        /// <summary>
        /// The selected screen as it is now, an RGB24 picture of the selected format's size; null
        /// before a format is selected, or when the screen cannot be read (OnAccessLost is raised
        /// then). Each frame starts where the previous one ended and lasts the time since the
        /// previous one was read; the first lasts one frame interval of the format.
        /// </summary>
        public override unsafe MediaBuffer<byte> GetFrame()
        {
            // selectedDevice must be a ScreenCaptureDeviceInformation; any other type is treated
            // as no device.
            var screen = selectedDevice as ScreenCaptureDeviceInformation;
            if (selectedFormat == null || screen == null)
            {
                return null;
            }
            // The area starts at the screen's top-left corner and takes its size from the format.
            // For example, a screen at (1920, 0) with a 1280×720 format is read from x 1920 across
            // 1280×720 pixels.
            var area = new System.Drawing.Rectangle(screen.Bounds.X, screen.Bounds.Y, selectedFormat.Width, selectedFormat.Height);
            PictureMediaBuffer frame;
            // The bitmap is disposed when this block ends, after its pixels have been copied into
            // the RGB24 frame.
            using (System.Drawing.Bitmap bitmap = pimpl->CDesktopCapture_capture(area))
            {
                if (bitmap == null)
                {
                    raise_OnAccessLost(this);
                    return null;
                }
                frame = bitmap.BitmapToRgb24();
            }
            this.isObjectInitialized = true;
            DateTime now = DateTime.UtcNow;
            frame.StartTime = previousFrameEndTime;
            // For a 25 fps format the first frame runs from 0 to 40 ms. If the next one is read 55
            // ms later, it runs from 40 to 95 ms, so durations follow the actual read spacing
            // rather than the format rate.
            frame.EndTime = previousFrameEndTime + (numberOfCapturedFrames == 0 ? TimeSpan.FromSeconds(1.0 / selectedFormat.Framerate) : now - previousFrameArrivalTime);
            previousFrameArrivalTime = now;
            previousFrameEndTime = frame.EndTime;
            numberOfCapturedFrames++;
            return frame;
        }

        /// <summary>
        /// With disposing true, Cleanup runs Deinit once; otherwise Deinit runs directly.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Cleanup();
            }
            else
            {
                Deinit();
            }
        }

        /// <summary>
        /// Sealed override of the base Dispose; it runs the managed path and suppresses
        /// finalization.
        /// </summary>
        public sealed override void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

    };
}
