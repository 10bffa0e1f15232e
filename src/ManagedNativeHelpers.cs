/*
 * Declares an internal class with no members in the GarriTor namespace.
 */
namespace GarriTor
{
    class ManagedNativeHelpers
    {
    }
}
