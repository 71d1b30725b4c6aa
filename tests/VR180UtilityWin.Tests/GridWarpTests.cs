/*
 * Checks the grid warp through the pixels of its output: a single quad copied in place or moved,
 * the alpha fade it writes into its own input, and the whole VR180 pipeline on a temporary PNG.
 * Each points array lists all source corners, then all destination corners, as x,y pairs, in the
 * order Grid builds. Pixels are tested well inside or outside quads and away from colour edges,
 * where bilinear sampling blends.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using VR180UtilityWin;
using Xunit;

public class GridWarpTests
{
    /// <summary>One quad: its four corners as x,y pairs, row by row, moved by dx, dy.</summary>
    private static float[] Quad(float w, float h, float dx, float dy) => new[] { dx, dy, w + dx, dy, dx, h + dy, w + dx, h + dy };

    /// <summary>
    /// For one quad that is 8 source floats followed by 8 destination floats.
    /// </summary>
    private static float[] Grid(float[] source, float[] destination)
    {
        var points = new float[source.Length + destination.Length];
        source.CopyTo(points, 0);
        destination.CopyTo(points, source.Length);
        return points;
    }

    [Fact]
    public void ProcessImage_samples_each_destination_quad_from_its_source_quad()
    {
        using var input = PreviewTests.Solid(40, 40, Color.Red, Color.Blue);
        using var processor = new GridWarpProcessor();
        float[] source = Quad(40, 40, 0, 0);

        using (var same = processor.ProcessImage(input, Grid(source, source), 1, 1, 40, 40))
        {
            Assert.Equal(Color.Red.ToArgb(), same.GetPixel(5, 20).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), same.GetPixel(35, 20).ToArgb());
        }

        // Moved by (12, 6), the destination quad spans x 12 to 52 and y 6 to 46 of a 60 by 60
        // output, so (5, 20) lies left of it and (55, 55) below and to the right of it.
        using (var moved = processor.ProcessImage(input, Grid(source, Quad(40, 40, 12, 6)), 1, 1, 60, 60))
        {
            Assert.Equal(Color.Red.ToArgb(), moved.GetPixel(5 + 12, 20 + 6).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), moved.GetPixel(35 + 12, 20 + 6).ToArgb());
            // Outside every destination quad.
            Assert.Equal(Color.FromArgb(0, 0, 0, 0), moved.GetPixel(5, 20));
            Assert.Equal(Color.FromArgb(0, 0, 0, 0), moved.GetPixel(55, 55));
        }
    }

    [Fact]
    public void ProcessImage_fades_alpha_over_the_top_and_bottom_ten_rows()
    {
        using var input = PreviewTests.Solid(20, 40, Color.White, Color.White);
        using (var processor = new GridWarpProcessor())
        using (processor.ProcessImage(input, Grid(Quad(20, 40, 0, 0), Quad(20, 40, 0, 0)), 1, 1, 20, 40)) { }

        // The input itself is checked: row 34 lies as far from the last row, 39, as row 5 does
        // from row 0, so both read 127.
        Assert.Equal(0, input.GetPixel(3, 0).A);
        Assert.Equal(127, input.GetPixel(3, 5).A);
        Assert.Equal(255, input.GetPixel(3, 20).A);
        Assert.Equal(127, input.GetPixel(3, 34).A);
        Assert.Equal(0, input.GetPixel(3, 39).A);
    }

    [Fact]
    public void ProcessVR180Image_pulls_the_image_in_on_a_4096_by_2048_frame()
    {
        string input = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
        string output = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
        using (var image = PreviewTests.Solid(400, 200, Color.Orange, Color.Orange))
            image.Save(input, ImageFormat.Png);

        VR180WarpExample.ProcessVR180Image(input, output);

        using (var result = new Bitmap(output))
        {
            // The output is 4096 by 2048 whatever the input's size, here 400 by 200.
            Assert.Equal(new Size(4096, 2048), result.Size);
            Assert.Equal(0, result.GetPixel(0, 0).A);
            Assert.Equal(0, result.GetPixel(10, 100).A);
            Assert.Equal(Color.Orange.ToArgb(), result.GetPixel(200, 100).ToArgb());
            Assert.Equal(Color.Orange.ToArgb(), result.GetPixel(100, 150).ToArgb());
            Assert.Equal(Color.Orange.ToArgb(), result.GetPixel(300, 60).ToArgb());
        }
        File.Delete(input);
        File.Delete(output);
    }
}
