namespace GarriTor.Encoder
{
    using GarriTor.Helpers;
    
    using System.Runtime.InteropServices;
    using System;
    
    /// <summary>
    /// Holds the native speech coder instance.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct InternalSpeechEncoder
    {
        /// <summary>
        /// Raw handle to the native speech coder; this struct does not free it.
        /// </summary>
        public IntPtr speechCoder;
    }
}
