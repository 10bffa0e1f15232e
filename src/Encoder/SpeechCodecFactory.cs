/*
 * Hands out two static lock objects, one for decoder and one for encoder initialization.
 * SpeechEncoder.Init holds the encoder lock, so its native Init calls run one at a time.
 */
namespace GarriTor.Encoder
{
    internal class SpeechCodecFactory
    {
        public SpeechCodecFactory()
        {
        }

        internal static object GetDecoderSync()
        {
            return decoderInitSyncObject;
        }

        internal static object GetEncoderSync()
        {
            return encoderInitSyncObject;
        }

        private static object decoderInitSyncObject = new object();

        private static object encoderInitSyncObject = new object();
    }
}
