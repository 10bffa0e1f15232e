// Stand-in for the native AMR, AMR-WB, G.729, G.726 and G.711.1 (wideband G.711) speech
// decoders: outside code that these machines lack and that no served package provides. Each
// one cannot start, so SpeechDecoder's Init returns false for these codecs.
namespace Decoder
{
    public struct AmrDecoder
    {
        public static bool Init() { return false; }
    }

    public struct AmrWbDecoder
    {
        public static bool Init() { return false; }
    }

    public struct G729Decoder
    {
        public static bool Init() { return false; }
    }

    public struct G726Decoder
    {
        public static bool Init() { return false; }
    }

    public struct G7111Decoder
    {
        public static bool Init() { return false; }
    }
}
