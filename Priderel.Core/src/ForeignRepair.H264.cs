/*
 * Holds the geometry fields read from an H.264 SPS and derives the visible picture size from the
 * macroblock counts minus the crop offsets, scaled by chroma subsampling.
 */
namespace Priderel.Core;

public static partial class ForeignRepair
{
    /// <summary>The fields of an H.264 SPS that give its geometry.</summary>
    internal sealed class H264Geometry
    {
        public byte[] Raw = [];
        public int SizeAt;
        public int[] Crop = new int[4];
        public int MidFrom;
        public int MidTo;
        public int RestFrom;
        public int WidthMbs;
        public int HeightMapUnits;
        public bool FrameMbsOnly;
        public int Chroma = 1;        // ChromaArrayType.
        public int BitDepthLuma = 8;
        public int BitDepthChroma = 8;
        public int Profile;
        public int Compat;
        public int Level;

        public int Width
        {
            get
            {
                // Horizontal crop step is one pixel for ChromaArrayType 0 or 3, otherwise two; for
                // example, 120 macroblocks with Crop[1]=4 gives 1920-8=1912.
                var unit = Chroma == 0 || Chroma == 3 ? 1 : 2;

                return WidthMbs * 16 - unit * (Crop[0] + Crop[1]);
            }
        }

        public int Height
        {
            get
            {
                var chromaY = Chroma == 1 ? 2 : 1;
                var frame = FrameMbsOnly ? 1 : 2;

                // Map units count twice when not frame-only; for example, 68 units, frame-only,
                // 4:2:0 and Crop[3]=4 gives 1088-8=1080.
                return frame * HeightMapUnits * 16 - chromaY * frame * (Crop[2] + Crop[3]);
            }
        }
    }
}
