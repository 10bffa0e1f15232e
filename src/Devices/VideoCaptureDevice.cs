/*
 * Drives a native video capture device through VideoCaptureApi calls on the pimpl pointer:
 * selecting a format, stopping, checking for device loss and wiring sample notifications. GetFrame
 * pulls frames from GetFrameInternal, stamps them with the time elapsed since startTime and
 * returns each frame one call late, so its end time can come from the next frame.
 * ShowSelectionDialog builds a selection form whose handlers choose the device and format on the
 * instance the caller then receives. Disposal frees the callback GC handle and the native
 * instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using GarriTor;
using System.Diagnostics;
using System.Windows.Forms;

namespace GarriTor.Devices
{
    public partial class VideoCaptureDevice : CaptureDevice
    {
        /// <summary>
        /// Backing field for BasicMode.
        /// </summary>
        private bool fzv = false;

        /// <summary>
        /// Each read calls GetDeviceList again rather than returning a stored list.
        /// </summary>
        public virtual List<VideoCaptureDeviceInformation> Devices { get { return GetDeviceList(); } }

        /// <summary>
        /// Adding a handler also hands nativeVideoCaptureCallback to the native capture. Removing
        /// the last one passes null to the native side.
        /// </summary>
        public unsafe event EventHandler<VideoCaptureEventArgs> OnSampleAvailable
        {
            add
            {
                // Every add registers nativeVideoCaptureCallback with the native side again,
                // including when handlers are already attached.
                this.onSampleAvailable = (EventHandler<VideoCaptureEventArgs>)Delegate.Combine(this.onSampleAvailable, value);

                VideoCaptureApi.OnSampleAvailableAdd(pimpl, nativeVideoCaptureCallback);
            }
            remove
            {
                this.onSampleAvailable = (EventHandler<VideoCaptureEventArgs>)Delegate.Remove(this.onSampleAvailable, value);

                // The native callback is cleared only when the last managed handler has been
                // removed.
                if (this.onSampleAvailable == null)
                    VideoCaptureApi.OnSampleAvailableRemove(pimpl, null);
            }
        }
        private EventHandler<VideoCaptureEventArgs> onSampleAvailable;
        [SpecialName]
        private void raise_OnSampleAvailable(Object sender, VideoCaptureEventArgs e)
        {
            // Copying the delegate to a local means a handler removed on another thread between
            // the null check and the call cannot leave a null delegate to invoke.
            EventHandler<VideoCaptureEventArgs> temp = this.onSampleAvailable;
            if (temp != null)
            {
                temp(sender, e);
            }
        }


        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private MediaBuffer<byte> bufferedFrame = null;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string devName_ = null;
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string devDisplayName_ = null;


        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isDeviceLost = false;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] 
        private bool devicelistQueried = false;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int framesServed = 0;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DateTime startTime = default(DateTime);

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private LockableOffsetBufferProvider<OffsetBuffer<Byte>> ringBuffer = null;


        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool m_isDisposed = false;

        private void Cleanup()
        {
            if (!m_isDisposed)
            {

                this.ReleaseNativeResources();
                m_isDisposed = true;
            }

        }

        private unsafe void ReleaseNativeResources()
        {
            this.videoCaptureCallbackFunctionHandle.Free();

            // The native instance is destroyed and then deleted only when the pointer is non-null.
            Internal* instance = this.pimpl;
            if (instance != null)
            {
                VideoCaptureApi.Destroy(instance);
                VideoCaptureApi.delete(instance);
            }

        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private VideoCaptureCallbackDelegate videoCaptureCallbackFunction = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private System.Runtime.InteropServices.GCHandle videoCaptureCallbackFunctionHandle;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly object callbackLockObject = new object();

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int sampleEventsCount = 0;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private unsafe Internal* pimpl;

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool SelectCaptureDeviceFormat(VideoCaptureDeviceFormat metrics)
        {
            // The format is stored before the native call, so SelectedFormat reflects it even when
            // SelectDeviceFormat returns false.
            selectedFormat = metrics;

            // Converts the frame rate to a frame interval in 100-nanosecond ticks: 30 fps gives
            // 10,000,000 / 30 = 333333.33, truncated to 333333. Framerate must be positive for a
            // meaningful interval.
            var frameInterval = (int)(TimeSpan.TicksPerSecond / (double)metrics.Framerate);

            return VideoCaptureApi.SelectDeviceFormat(selectedFormat.ID, frameInterval, pimpl);
        }
        public unsafe void Stop()
        {
            VideoCaptureApi.Stop(pimpl);

            // Dropping the held frame makes the first GetFrame after a restart buffer it and
            // return null again.
            bufferedFrame = null;
        }

      

        public virtual VideoCaptureDeviceFormat SelectedFormat { get { return selectedFormat; } }

        public virtual VideoCaptureDeviceInformation SelectedDevice { get { return selectedDevice; } }

      
        public override MediaBuffer<byte> GetFrame()
        {
	        MediaBuffer<byte> samp;

            samp = GetFrameInternal();
            if (samp == null)
            {
                return null;
            }
            else
            {
                // Start and end are both set to the capture-time offset; the end is corrected once
                // the next frame arrives.
                TimeSpan nowSpan = DateTime.UtcNow - startTime;

                samp.StartTime = nowSpan;
                samp.EndTime = nowSpan;
            }

            // The first frame is only buffered, so the first successful call returns null.
            if (bufferedFrame == null)
            {
                bufferedFrame = samp;
                return null;
            }

            // Example: frames stamped 0.10 s and 0.14 s. The first call returns null; the second
            // returns the 0.10 s frame with EndTime 0.14 s and keeps the new one.
            bufferedFrame.EndTime = samp.StartTime;

            MediaBuffer<byte> ret = bufferedFrame;

            bufferedFrame = samp;

	        return ret;
        }

        public bool BasicMode
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return fzv;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                fzv = value;
            }
        }
        public unsafe bool IsDeviceLost
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Loss is sticky: once reported, the property returns true without querying the
                // native side again.
                if (isDeviceLost == true)
                {
                    return true;
                }

                bool ret = VideoCaptureApi.IsCaptureDeviceLost(pimpl);

                isDeviceLost = ret;

                return ret;
            }
        }

        public void SetBufferProvider(LockableOffsetBufferProvider<OffsetBuffer<Byte>> ringBuffer)
        {
            this.ringBuffer = ringBuffer;
        }

        /// <summary>
        /// Returns null unless the dialog closes with OK; the dialog and its device are then
        /// released. Otherwise it returns the dialog's own instance, whose device and format were
        /// already applied by the combo box handlers.
        /// </summary>
        public static VideoCaptureDevice ShowSelectionDialog()
        {
            var dialog = new VideoCaptureDeviceSelectionForm();

            if (dialog.ShowDialog() != DialogResult.OK)
            {
                // The form's own Dispose does not dispose captureDevice, so the device is released
                // separately before the form on cancel.
                dialog.GetSelectedDevice().Dispose();
                dialog.Dispose();
                return null;
            }

            // On OK, the form is not disposed here, and the caller takes ownership of the returned
            // device and must Dispose it.
            return dialog.GetSelectedDevice();
        }

        /// <summary>
        /// With disposing false (finalizer path), native resources are released directly. With
        /// true, the release goes through Cleanup and its m_isDisposed guard.
        /// </summary>
        [HandleProcessCorruptedStateExceptions] protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (!disposing)
            {
                this.ReleaseNativeResources();
            }
            else
            {
                this.Cleanup();
            }

        }

        public sealed override void Dispose()
        {
            this.Dispose(true);
            // Native resources are already released at this point, so the finalizer has nothing
            // left to do.
            GC.SuppressFinalize(this);
        }
    }
}
