namespace GarriTor.Signals
{
    using GarriTor.Helpers;
    
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// Holds the native tone generator instance.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public unsafe struct InternalToneGenerator
    {
        /// <summary>
        /// Native tone generator owned by ToneGenerator, which disposes and deletes it in Deinit.
        /// </summary>
        public global::Signals.ToneGenerator* pimpl;
    }
}
