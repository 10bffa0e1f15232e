namespace GarriTor.Rtmp
{
    using System;

    /// <summary>
    /// An RTMP publication failed: it was started before Init, the server could not be reached or
    /// refused it, or the connection broke.
    /// </summary>
    public class RtmpException : Exception
    {
        public RtmpException(string message)
            : base(message)
        {
        }

        public RtmpException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
