/*
 * Runs the three preview generators on a 256 by 128 frame with an 8 by 8 grid and inspects the
 * pixels. Each frame holds two eyes side by side, eye e covering x from e*128 to e*128+127. The
 * tests look for colour inside each half, transparency near the borders and a horizontal shift
 * between the eyes. Solid builds the inputs and is shared with GridWarpTests.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using VR180UtilityWin;
using Xunit;

/// <summary>The generators called as MainForm calls them, on small frames.</summary>
public class PreviewTests
{
    private const int Width = 256, Height = 128, Grid = 8;

    /// <summary>
    /// The right colour covers x from width/2 to the end, so an odd width gives it the extra
    /// column: 81 gives 40 left and 41 right. The 32-bit ARGB format keeps alpha.
    /// </summary>
    internal static Bitmap Solid(int width, int height, Color left, Color right)
    {
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(left);
            using var brush = new SolidBrush(right);
            g.FillRectangle(brush, width / 2, 0, width - width / 2, height);
        }
        return bitmap;
    }

    /// <summary>
    /// Mode 1 with red text, no image, distance 0.5, a 1 by 1 plane and no offset or rotation.
    /// </summary>
    private static Bitmap Text(string text) => VR180PreviewGenerator.GeneratePreview(
        1, text, 255, 0, 0, "DejaVu Sans", null, 0.5f, 1, 1, 0, 0, 0, 0, 0, Grid, Grid, Width, Height);

    /// <summary>The alpha-weighted mean x of one eye's half, from that half's left edge.</summary>
    private static double CentreX(Bitmap frame, int eye)
    {
        // For example, alpha 255 at x 10 and at x 20 gives 15; a half with no alpha at all would
        // give NaN.
        double sum = 0, weight = 0;
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width / 2; x++)
            {
                int a = frame.GetPixel(eye * Width / 2 + x, y).A;
                sum += a * x;
                weight += a;
            }
        return sum / weight;
    }

    [Fact]
    public void Text_is_warped_into_both_eyes_in_its_colour()
    {
        using var frame = Text("HI");
        for (int eye = 0; eye <= 1; eye++)
        {
            int opaque = 0;
            for (int y = 0; y < Height; y++)
                for (int x = eye * Width / 2; x < (eye + 1) * Width / 2; x++)
                {
                    var c = frame.GetPixel(x, y);
                    // Pixels with partial alpha are skipped; each fully opaque one must be exactly
                    // red.
                    if (c.A == 255)
                    {
                        opaque++;
                        Assert.Equal(Color.Red.ToArgb(), c.ToArgb());
                    }
                }
            Assert.True(opaque > 0, "eye " + eye + " holds no text");
        }
        // Eye 0 sees the panel further right than eye 1 does.
        Assert.InRange(CentreX(frame, 0) - CentreX(frame, 1), 1.0, 5.0);
        Assert.Equal(0, frame.GetPixel(0, 0).A);
        Assert.Equal(0, frame.GetPixel(Width / 2, Height - 1).A);

        // With empty text the frame is opaque black, both inside an eye and at a corner, unlike
        // the transparent surround of HI.
        using var empty = Text("");
        Assert.Equal(Color.Black.ToArgb(), empty.GetPixel(Width / 4, Height / 2).ToArgb());
        Assert.Equal(Color.Black.ToArgb(), empty.GetPixel(Width - 1, 0).ToArgb());
    }

    [Fact]
    public void Image_is_warped_into_both_eyes()
    {
        using var image = Solid(80, 60, Color.Green, Color.Green);
        using var frame = VR180PreviewGenerator.GeneratePreview(
            0, null, 0, 0, 0, null, new Bitmap(image), 2, 1, 1, 0, 0, 0, 0, 0, Grid, Grid, Width, Height);
        Assert.Equal(Color.Green.ToArgb(), frame.GetPixel(Width / 4, Height / 2).ToArgb());
        Assert.Equal(Color.Green.ToArgb(), frame.GetPixel(3 * Width / 4, Height / 2).ToArgb());
        Assert.Equal(0, frame.GetPixel(Width / 4, 5).A);
    }

    [Fact]
    public void Spatial_image_gives_each_eye_its_own_half()
    {
        using var image = Solid(80, 40, Color.Red, Color.Blue);
        using var frame = VR180PreviewGenerator.GenerateSpatialPreview(new Bitmap(image), 2, Grid, Grid, Width, Height);
        // The source's left half, red, reaches eye 0, and its right half, blue, reaches eye 1.
        Assert.Equal(Color.Red.ToArgb(), frame.GetPixel(Width / 4, Height / 2).ToArgb());
        Assert.Equal(Color.Blue.ToArgb(), frame.GetPixel(3 * Width / 4, Height / 2).ToArgb());
        Assert.Equal(0, frame.GetPixel(Width / 2, 0).A);
    }

    [Fact]
    public void Saved_frame_is_a_png_with_a_transparent_background()
    {
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
        using (var frame = Text("HI"))
        {
            frame.Save(path, ImageFormat.Png);
            using var saved = new Bitmap(path);
            Assert.Equal(0, saved.GetPixel(0, 0).A);
            // Every pixel, alpha included, reads back the same after the PNG round trip.
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    Assert.Equal(frame.GetPixel(x, y), saved.GetPixel(x, y));
        }
        File.Delete(path);
    }
}
