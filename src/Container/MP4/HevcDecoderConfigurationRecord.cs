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
        /// Reads Annex B data (DecoderSpecificData.SplitAnnexB); units of less than two bytes hold
        /// no HEVC unit header and are left out.
        /// </summary>
        public static HevcDecoderConfigurationRecord Create(byte[] annexB)
        {
            HevcDecoderConfigurationRecord record = new HevcDecoderConfigurationRecord();
            foreach (OffsetBuffer<byte> unit in DecoderSpecificData.SplitAnnexB(annexB))
            {
                if (unit.Count < 2)
                    continue;
                int type = (unit[0] >> 1) & 0x3F;
                NalGroup group = record.NalGroups.Find(g => g.NalUnitType == type);
                if (group == null)
                {
                    group = new NalGroup { NalUnitType = type };
                    record.NalGroups.Add(group);
                }
                group.Nals.Add(unit);
            }
            return record;
        }
    }
}
