namespace Priderel.Core;

public static partial class ForeignRepair
{
    /// <summary>The fields of an HEVC SPS that give its geometry.</summary>
    internal sealed class HevcGeometry
    {
        public byte[] Raw = [];
        public int SizeAt;         // Bit offset of pic_width_in_luma_samples.
        public int RestFrom;
        /// <summary>
        /// Conf[0] and Conf[1] are horizontal offsets, Conf[2] and Conf[3] vertical; all in chroma
        /// units.
        /// </summary>
        public int[] Conf = new int[4];
        public int CodedWidth;     // pic_width/height_in_luma_samples (coded, not visible).
        public int CodedHeight;
        public int ChromaFormat = 1;
        public int BitDepthLuma = 8;
        public int BitDepthChroma = 8;
        public int MaxSubLayers;
        public int MinCb;
        public int Ctb;
        public bool TemporalIdNesting;

        /// <summary>
        /// SubW is 2 for 4:2:0 and 4:2:2; SubH is 2 only for 4:2:0.
        /// </summary>
        public int SubW => ChromaFormat == 1 || ChromaFormat == 2 ? 2 : 1;

        public int SubH => ChromaFormat == 1 ? 2 : 1;

        // The visible area: coded minus the conformance window in chroma units, the same
        // subWidthC/subHeightC multipliers H.264 uses.
        public int Width => CodedWidth - SubW * (Conf[0] + Conf[1]);

        /// <summary>
        /// Example: coded height 1088, 4:2:0, Conf[3]=4 gives 1088 − 2×4 = 1080.
        /// </summary>
        public int Height => CodedHeight - SubH * (Conf[2] + Conf[3]);
    }
}
