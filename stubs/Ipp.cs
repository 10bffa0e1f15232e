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
