namespace GarriTor.Encoder
{
    /// <summary>
    /// VP9 through the same native engine as VP8.
    /// </summary>
    public class VP9Encoder : VP8Encoder
    {
        public VP9Encoder()
        {
            Codec = Codec.CODEC_VP9;
        }
    }
}
