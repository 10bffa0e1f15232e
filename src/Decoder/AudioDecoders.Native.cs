/*
 * Native release routines for the audio decoder wrappers. AC3Decoder and WMADecoder free their
 * sized blocks (616 and 120 bytes) only when the pointer is set. DTSDecoder and MP3Decoder free
 * without that check. Every routine clears the pointer afterwards.
 */
namespace GarriTor.Decoder
{
    public partial class AC3Decoder
    {
        /// <summary>
        /// Releases the native decoder; a second call finds it gone.
        /// </summary>
        private unsafe void eyo()
        {
            if (decoder != null)
            {
                Module1.delete(decoder, 616uL);
                decoder = null;
            }
        }
    }

    public partial class WMADecoder
    {
        private unsafe void faq()
        {
            // The 120 here must match the size WMADecoder's constructor allocated.
            if (decoder != null)
            {
                Module1.delete(decoder, 120uL);
                decoder = null;
            }
        }
    }

    public partial class DTSDecoder
    {
        private unsafe void Dispose__Private()
        {
            Module1.delete(decoder);
            decoder = null;
        }
    }

    public partial class MP3Decoder
    {
        private unsafe void Dispose__Private()
        {
            Module1.delete(decoder);
            decoder = null;
        }
    }
}
