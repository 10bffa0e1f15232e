// Stand-in for the parts of Intel's Integrated Performance Primitives (IPP) that the wrappers
// name. IPP is outside code that these machines lack.
namespace Intel.IPP
{
    /// <summary>
    /// IPP's noise-reduction levels.
    /// </summary>
    public enum IppsNRLevel
    {
        None,
        Low,
        MediumLow,
        Normal,
        High,
        Automatic,
    }
}

namespace GarriTor.Natives.Intel
{
    /// <summary>
    /// IPP's entry points as the wrappers call them (global::Intel.IPP holds its types).
    /// </summary>
    internal static partial class IPP
    {
        /// <summary>
        /// IPP's start-up picks the code paths for this processor; the replacement has none to
        /// pick, so there is nothing to do.
        /// </summary>
        public static void IppStaticInit()
        {
        }
    }
}
