/*
 * Encodes five generated 64x48 NV12 pictures with H264Encoder and decodes each one again with the
 * decoder that VideoDecoderFactory picks from the encoder's codec and size. For every frame it
 * prints the coded size, the key-frame flag, the decoder's prediction and the decoded picture's
 * properties. Both objects are disposed at the end.
 */
using System;
using GarriTor;
using GarriTor.Decoder;
using GarriTor.Encoder;

// Encodes a few generated NV12 pictures with H264Encoder, predicts each frame's type, then
// decodes the frames with the decoder that VideoDecoderFactory gives for the track.
internal static class Program
{
    private static void Main()
    {
        const int width = 64, height = 48;
        var encoder = new H264Encoder();
        var config = encoder.Init(new H264VideoEncoderConfiguration { Width = width, Height = height, KeyFrameInterval = 3 });
        Console.WriteLine("encoder: {0}", config.InitializationStatus);

        var track = new TrackInfo { Codec = encoder.Codec, Width = width, Height = height };
        IVideoDecoderBase decoder = VideoDecoderFactory.CreateDecoder(track);

        for (int frame = 0; frame < 5; frame++)
        {
            // NV12 takes one luma byte per pixel plus half as many chroma bytes: 64 * 48 * 3 / 2 =
            // 4608 bytes.
            byte[] picture = new byte[width * height * 3 / 2];
            for (int i = 0; i < picture.Length; i++)
                picture[i] = (byte)(i + frame * 8);
            // Each frame lasts 40 ms, so frame 2 spans 80 to 120 ms.
            var input = new MediaBuffer<byte>(picture) { StartTime = TimeSpan.FromMilliseconds(frame * 40), EndTime = TimeSpan.FromMilliseconds(frame * 40 + 40) };

            encoder.Transform(input);
            // The first queued output is taken as the coded frame of this call.
            MediaBuffer<byte> coded = encoder.OutputQueue[0];
            Console.WriteLine("frame {0}: {1} bytes, key frame {2}, predicted {3}", frame, coded.Buffer.Count, coded.IsKeyFrame, decoder.Predict(coded));

            CodecOperationStatus status = decoder.Transform(coded);
            var decoded = (PictureMediaBuffer)decoder.OutputQueue[0];
            Console.WriteLine("  decoded: {0}, {1}x{2} {3} at {4}", status, decoded.Width, decoded.Height, decoded.Format, decoded.StartTime);
        }

        decoder.Dispose();
        encoder.Dispose();
    }
}
