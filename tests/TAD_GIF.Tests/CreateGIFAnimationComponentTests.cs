/*
 * Checks that SaveAnimatedGif writes one GIF frame per bitmap and that each frame keeps its
 * colours. It reads the frames back through System.Drawing, then searches the file's bytes for the
 * loop-count block and the per-frame delay blocks. AssertColour allows for palette rounding and is
 * shared with the movie tests.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using TAD_GIF;
using Xunit;

public class CreateGIFAnimationComponentTests
{
    [Fact]
    public void SaveAnimatedGif_WritesEachFrameWithItsColourDelayAndLoopCount()
    {
        var red = new Bitmap(16, 16);
        var many = new Bitmap(16, 16);
        var blue = new Bitmap(16, 16);
        using (var g = Graphics.FromImage(red)) g.Clear(Color.Red);
        using (var g = Graphics.FromImage(blue)) g.Clear(Color.Blue);
        // The 16x16 bitmap is split into four 8x8 quadrants. The pixels checked at (4,4), (12,4),
        // (4,12) and (12,12) each sit in the middle of one quadrant, away from any edge.
        using (var g = Graphics.FromImage(many))
        {
            g.Clear(Color.Red);
            g.FillRectangle(Brushes.Lime, 8, 0, 8, 8);
            g.FillRectangle(Brushes.Blue, 0, 8, 8, 8);
            g.FillRectangle(Brushes.White, 8, 8, 8, 8);
        }
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".gif");

        CreateGIFAnimationComponent.SaveAnimatedGif(path, new[] { red, many, blue }, 30, 2);

        // The file is read and deleted only after this using block disposes the Bitmap, because
        // GDI+ keeps the file locked while the Bitmap lives.
        using (var gif = new Bitmap(path))
        {
            Assert.Equal(3, gif.GetFrameCount(FrameDimension.Time));
            gif.SelectActiveFrame(FrameDimension.Time, 0);
            AssertColour(Color.Red, gif.GetPixel(4, 4));
            gif.SelectActiveFrame(FrameDimension.Time, 1);
            AssertColour(Color.Red, gif.GetPixel(4, 4));
            AssertColour(Color.Lime, gif.GetPixel(12, 4));
            AssertColour(Color.Blue, gif.GetPixel(4, 12));
            AssertColour(Color.White, gif.GetPixel(12, 12));
            gif.SelectActiveFrame(FrameDimension.Time, 2);
            AssertColour(Color.Blue, gif.GetPixel(4, 4));
        }
        string bytes = BitConverter.ToString(File.ReadAllBytes(path));
        File.Delete(path);
        Assert.Contains("4E-45-54-53-43-41-50-45-32-2E-30-03-01-02-00-00", bytes);    // NETSCAPE2.0, ループ2回
        // Splitting on the pattern gives one more piece than the pattern has matches. Three frames
        // give four pieces, so the count is 3.
        Assert.Equal(3, bytes.Split(new[] { "21-F9-04-00-1E-00-00-00" }, StringSplitOptions.None).Length - 1);  // 各フレーム 30/100秒
    }

    // GIFのパレットで丸められた色を許容して比べる
    internal static void AssertColour(Color expected, Color actual)
    {
        // Each channel may differ by at most 15. An expected 255 accepts any value from 241 to
        // 255.
        Assert.True(Math.Abs(expected.R - actual.R) < 16 && Math.Abs(expected.G - actual.G) < 16 && Math.Abs(expected.B - actual.B) < 16,
            $"expected {expected}, got {actual}");
    }
}
