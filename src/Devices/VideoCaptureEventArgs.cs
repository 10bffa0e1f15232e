namespace GarriTor.Devices
{
    using System;
    
    /// <summary>
    /// The sample that VideoCaptureDevice.OnSampleAvailable hands to its handlers.
    /// </summary>
    public class VideoCaptureEventArgs : EventArgs
    {
        /// <summary>
        /// The video sample.
        /// </summary>
        public PictureMediaBuffer Sample;

        /// <summary>
        /// Prevents a default instance of the <see cref="VideoCaptureEventArgs"/> class from being created. 
        /// </summary>
        internal VideoCaptureEventArgs()
        {
        }
    }
}
