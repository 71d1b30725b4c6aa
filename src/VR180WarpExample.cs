/*
 * Runs the GPU grid warp on one image file with a fixed 3x3 control grid and saves the result to
 * another file. The source grid splits the input evenly in halves. The destination grid moves the
 * corners 50 pixels inward and the edge midpoints 25 pixels inward, and leaves the center in
 * place.
 */
using System.Drawing;

namespace VR180UtilityWin
{
    public class VR180WarpExample
    {
        public static void ProcessVR180Image(string inputPath, string outputPath)
        {
            // These using declarations dispose the result, the bitmap and the processor with its
            // Direct3D device when the method returns.
            using var processor = new GridWarpProcessor();
            using var inputBitmap = new Bitmap(inputPath);

            // The first 9 pairs are source points and the next 9 are destination points, both row
            // by row; Width/2 and Height/2 are integer divisions.
            float[] controlPoints = new float[]
            {
                0, 0, inputBitmap.Width/2, 0, inputBitmap.Width, 0,
                0, inputBitmap.Height/2, inputBitmap.Width/2, inputBitmap.Height/2, inputBitmap.Width, inputBitmap.Height/2,
                0, inputBitmap.Height, inputBitmap.Width/2, inputBitmap.Height, inputBitmap.Width, inputBitmap.Height,

                50, 50, inputBitmap.Width/2, 25, inputBitmap.Width-50, 50,
                25, inputBitmap.Height/2, inputBitmap.Width/2, inputBitmap.Height/2, inputBitmap.Width-25, inputBitmap.Height/2,
                50, inputBitmap.Height-50, inputBitmap.Width/2, inputBitmap.Height-25, inputBitmap.Width-50, inputBitmap.Height-50,
            };

            // 2, 2 are cell counts, giving the 3x3 grid. The output is always 4096x2048, and
            // output pixels outside the destination quads stay transparent.
            using var result = processor.ProcessImage(inputBitmap, controlPoints, 2, 2, 4096, 2048);
            result.Save(outputPath);
        }
    }
}
