/*
 * Runs the private CreateImageFromMovie through reflection on short clips that ffmpeg builds in a
 * fresh temp folder. The first test checks that a three-colour clip gives one frame per second,
 * both for the whole clip and for a sub-range. It also checks that those frames can be saved as a
 * GIF. The second test checks that a soundtrack longer than the video adds no frames past the last
 * one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using TAD_GIF;
using Xunit;

public class CreateGIFAnimationFromMovieTests
{
    // SolveInstance がライセンス認証の後に呼ぶ CreateImageFromMovie
    private static List<Bitmap> CreateImageFromMovie(string movie, int sTime, int eTime)
    {
        object[] args = { movie, Path.GetDirectoryName(movie), sTime, eTime, new List<Bitmap>() };
        typeof(CreateGIFAnimationFromMovie).GetMethod("CreateImageFromMovie", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(new CreateGIFAnimationFromMovie(), args);
        // Invoke writes ref and out values back into the args array. Reading args[4] after the
        // call therefore covers both cases: the method filling the list it was given, or the
        // method replacing it.
        return (List<Bitmap>)args[4];
    }

    private static string MakeClip(string inputs)
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        string movie = Path.Combine(dir, "clip.mp4");
        // The call waits for ffmpeg to exit, so the clip is complete before it is returned.
        Process.Start(new ProcessStartInfo("ffmpeg", $"-v error {inputs} -r 25 -pix_fmt yuv420p \"{movie}\"") { UseShellExecute = false }).WaitForExit();
        return movie;
    }

    [Fact(Timeout = 120000)]
    public async Task CreateImageFromMovie_GivesAFrameEachSecondToTheClipsEnd()
    {
        // 1秒ずつ赤・緑・青の3.000秒の動画
        string movie = MakeClip("-f lavfi -i color=red:s=64x48:d=1 -f lavfi -i color=lime:s=64x48:d=1 -f lavfi -i color=blue:s=64x48:d=1 -filter_complex concat=n=3");
        string dir = Path.GetDirectoryName(movie);

        // Asking for 0 to 300 covers the whole 3-second clip and should give frames at 0, 1 and 2
        // s (red, lime, blue). Asking for 1 to 2 should give only the frames at 1 and 2 s (lime,
        // blue). No frame is taken at 3 s, because the clip ends at 3.000.
        List<Bitmap> all = await Task.Run(() => CreateImageFromMovie(movie, 0, 300));
        List<Bitmap> part = await Task.Run(() => CreateImageFromMovie(movie, 1, 2));

        Assert.Equal(3, all.Count);
        Assert.All(all, frame => Assert.Equal(new Size(64, 48), frame.Size));
        CreateGIFAnimationComponentTests.AssertColour(Color.Red, all[0].GetPixel(32, 24));
        CreateGIFAnimationComponentTests.AssertColour(Color.Lime, all[1].GetPixel(32, 24));
        CreateGIFAnimationComponentTests.AssertColour(Color.Blue, all[2].GetPixel(32, 24));
        Assert.Equal(2, part.Count);
        CreateGIFAnimationComponentTests.AssertColour(Color.Lime, part[0].GetPixel(32, 24));
        CreateGIFAnimationComponentTests.AssertColour(Color.Blue, part[1].GetPixel(32, 24));

        string gif = Path.Combine(dir, "clip.gif");
        // The frames go into SaveAnimatedGif with a delay of 10 and a loop count of 0. This shows
        // the movie frames can be encoded as a GIF.
        CreateGIFAnimationComponent.SaveAnimatedGif(gif, all.ToArray(), 10, 0);
        using (var image = new Bitmap(gif))
            Assert.Equal(3, image.GetFrameCount(FrameDimension.Time));
        Directory.Delete(dir, true);
    }

    [Fact(Timeout = 120000)]
    public async Task CreateImageFromMovie_StopsAfterTheLastFrameWhenTheSoundRunsLonger()
    {
        // 3秒の動画と4.5秒の音声: 3秒と4秒は最後のフレームの後、長さの内
        string movie = MakeClip("-f lavfi -i color=red:s=64x48:d=3 -f lavfi -i anullsrc=d=4.5");

        // The soundtrack stretches the clip to 4.5 s, so the seconds 3 and 4 lie inside that
        // length. Still only the frames at 0, 1 and 2 s are expected.
        List<Bitmap> frames = await Task.Run(() => CreateImageFromMovie(movie, 0, 300));

        Assert.Equal(3, frames.Count);
        Directory.Delete(Path.GetDirectoryName(movie), true);
    }
}
