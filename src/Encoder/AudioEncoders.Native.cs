/*
 * Release routines that free the native encoder of MP3Encoder and WMAProEncoder and clear its
 * pointer.
 */
namespace GarriTor.Encoder
{
    public partial class MP3Encoder
    {
        private unsafe void Dispose__Private()
        {
            Module1.delete(encoder);
            encoder = null;
        }
    }

    public partial class WMAProEncoder
    {
        private unsafe void Dispose__Private()
        {
            Module1.delete(encoder);
            encoder = null;
        }
    }
}
