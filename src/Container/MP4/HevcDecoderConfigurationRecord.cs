using System.Collections.Generic;

namespace GarriTor.Container.MP4
{
    /// <summary>
    /// The parameter sets of an H.265 track, grouped by unit type (VPS, SPS, PPS ...) in the
    /// order the types first appear.
    /// </summary>
    public class HevcDecoderConfigurationRecord
    {
        public List<NalGroup> NalGroups { get; } = new List<NalGroup>();

        public class NalGroup
        {
            public int NalUnitType { get; set; }

            public List<OffsetBuffer<byte>> Nals { get; } = new List<OffsetBuffer<byte>>();
        }

        /// <summary>
        /// Reads Annex B data: units behind 00 00 01 or 00 00 00 01 start codes. A unit never ends
        /// in a zero byte, so the zero that opens a four-byte start code is not taken into the
        /// unit before it.
        /// </summary>
        public static HevcDecoderConfigurationRecord Create(byte[] annexB)
        {
            HevcDecoderConfigurationRecord record = new HevcDecoderConfigurationRecord();
            int start = -1;
            for (int i = 0; i + 2 < annexB.Length; i++)
            {
                if (annexB[i] == 0 && annexB[i + 1] == 0 && annexB[i + 2] == 1)
                {
                    if (start >= 0)
                        record.Add(annexB, start, i);
                    start = i + 3;
                    i += 2;
                }
            }
            if (start >= 0)
                record.Add(annexB, start, annexB.Length);
            return record;
        }

        private void Add(byte[] data, int start, int end)
        {
            while (end > start && data[end - 1] == 0)
                end--;
            if (end - start < 2)
                return;
            int type = (data[start] >> 1) & 0x3F;
            NalGroup group = NalGroups.Find(g => g.NalUnitType == type);
            if (group == null)
            {
                group = new NalGroup { NalUnitType = type };
                NalGroups.Add(group);
            }
            group.Nals.Add(new OffsetBuffer<byte>(data, start, end - start));
        }
    }
}
