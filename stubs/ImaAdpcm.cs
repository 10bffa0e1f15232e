// Replacement for the native IMA/DVI ADPCM speech decoder (outside code that these machines lack),
// written from the IMA ADPCM algorithm: each 4-bit code moves a 16-bit predictor by a step taken
// from an 89-entry table, and the code also moves the index into that table. Two codes share a
// byte, the first sample in the high nibble, as DVI4 packs them.
namespace Decoder
{
    public unsafe struct ImaAdpcmDecoder
    {
        private static readonly int[] IndexTable = { -1, -1, -1, -1, 2, 4, 6, 8 };

        private static readonly int[] StepTable =
        {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60,
            66, 73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371,
            408, 449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707,
            1878, 2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484, 7132,
            7845, 8630, 9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500, 20350, 22385, 24623,
            27086, 29794, 32767,
        };

        private int predictor;
        private int index;

        /// <summary>
        /// Sets the decoder state, as a DVI4 packet header or a reset gives it.
        /// </summary>
        public void SetState(short predictedValue, int stepIndex)
        {
            predictor = predictedValue;
            index = stepIndex < 0 ? 0 : (stepIndex > 88 ? 88 : stepIndex);
        }

        /// <summary>
        /// Decodes length bytes into 2 * length samples; the state carries on to the next call.
        /// </summary>
        public int Decode(byte* input, uint length, short* output)
        {
            for (uint i = 0; i < length; i++)
            {
                *output++ = Next(input[i] >> 4);
                *output++ = Next(input[i] & 0x0F);
            }
            return (int)length * 2;
        }

        private short Next(int code)
        {
            int step = StepTable[index];
            int diff = step >> 3;
            if ((code & 4) != 0) diff += step;
            if ((code & 2) != 0) diff += step >> 1;
            if ((code & 1) != 0) diff += step >> 2;
            predictor += (code & 8) != 0 ? -diff : diff;
            predictor = predictor < short.MinValue ? short.MinValue : (predictor > short.MaxValue ? short.MaxValue : predictor);
            index += IndexTable[code & 7];
            index = index < 0 ? 0 : (index > 88 ? 88 : index);
            return (short)predictor;
        }
    }
}
