/*
 * Runs the whole program through its entry point. The settings draw only from a private folder
 * holding one 400 × 300 red PNG. Checks the resulting bitmap, the status and log files, the
 * once-a-day rule, --force, failures that keep the old wallpaper, and the single-instance guard.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace DeskCal.Tests;

public class ProgramTests
{
    static string PhotoSettings(string privateFolder = "photos")
    {
        var folder = Given.Folder();
        File.WriteAllBytes(Path.Combine(folder, "photos", "a.png"), Given.Picture(400, 300, ImageFormat.Png));
        Directory.CreateDirectory(Settings.DataFolder);
        // 800 × 600 is exactly twice the photo's size, so the red picture fills the wallpaper
        // without cropping, and Opacity 255 makes the calendar panel solid black.
        File.WriteAllText(Settings.FilePath, $$"""
            { "UseNasa": false, "PrivatePercent": 100, "PrivateFolder": "{{Path.Combine(folder, privateFolder)}}",
              "Width": 800, "Height": 600, "CalendarWidth": 200, "CalendarHeight": 160, "Opacity": 255 }
            """);
        return folder;
    }

    static int Run(params string[] args)
    {
        // A separate thread matters for the mutex test: a Mutex is owned per thread, so on the
        // test thread the entry point would re-acquire the test's mutex instead of finding it
        // taken.
        var start = new Thread(() => typeof(Settings).Assembly.EntryPoint!.Invoke(null, [args]));
        start.Start();
        start.Join();
        // The exit code is reset so the next run in the same test starts from 0.
        var code = Environment.ExitCode;
        Environment.ExitCode = 0;
        return code;
    }

    [Fact]
    public void StartMakesTodaysWallpaperWithTheCalendarInItsCorner()
    {
        PhotoSettings();
        Assert.Equal(0, Run());
        using var wallpaper = new Bitmap(Wallpaper.FilePath);
        Assert.Equal(new Size(800, 600), wallpaper.Size);
        Assert.Equal(Color.Red.ToArgb(), wallpaper.GetPixel(50, 50).ToArgb());
        // With the 10 px margins the test assumes, the 200 × 160 panel starts at (590, 430), so
        // this pixel lies 2 px inside its top-left corner. (795, 595) falls in the margin and
        // stays red.
        Assert.Equal(Color.Black.ToArgb(), wallpaper.GetPixel(800 - 10 - 198, 600 - 10 - 158).ToArgb());
        Assert.Equal(Color.Red.ToArgb(), wallpaper.GetPixel(800 - 5, 600 - 5).ToArgb());
        Assert.Equal("Wallpaper updated from Private.", Given.Status);
        Assert.Contains("Wallpaper updated from Private.", Given.Log);
    }

    [Fact]
    public void SecondStartOnTheSameDayLeavesTheWallpaper()
    {
        PhotoSettings();
        File.WriteAllText(Wallpaper.FilePath, "made today");
        Assert.Equal(0, Run());
        Assert.Equal("made today", File.ReadAllText(Wallpaper.FilePath));
        Assert.Contains("already updated today", Given.Log);

        // Backdating the file by one day makes the next normal start draw it again.
        File.SetLastWriteTime(Wallpaper.FilePath, DateTime.Today.AddDays(-1));
        Assert.Equal(0, Run());
        Assert.NotEqual("made today", File.ReadAllText(Wallpaper.FilePath));
    }

    [Fact]
    public void ForceMakesTheWallpaperAgainTheSameDay()
    {
        PhotoSettings();
        File.WriteAllText(Wallpaper.FilePath, "made today");
        Assert.Equal(0, Run("--force"));
        using var wallpaper = new Bitmap(Wallpaper.FilePath);
        Assert.Equal(800, wallpaper.Width);
    }

    [Fact]
    public void FailureIsReportedAndKeepsTheWallpaper()
    {
        PhotoSettings("missing");
        File.WriteAllText(Wallpaper.FilePath, "old");
        // Even with --force, a missing photo folder fails the run with exit code 1 and leaves the
        // old file untouched.
        Assert.Equal(1, Run("--force"));
        Assert.Equal("Error: Choose an existing private photo folder.", Given.Status);
        Assert.Contains("ArgumentException: Choose an existing private photo folder.", Given.Log);
        Assert.Equal("old", File.ReadAllText(Wallpaper.FilePath));

        var folder = PhotoSettings("junk");
        Directory.CreateDirectory(Path.Combine(folder, "junk"));
        File.WriteAllText(Path.Combine(folder, "junk", "broken.jpg"), "not a picture");
        Assert.Equal(1, Run("--force"));
        Assert.StartsWith("Error: No image source is available. Your existing wallpaper is preserved.", Given.Status);
    }

    [Fact]
    public void SecondStartWhileOneRunsEndsAtOnce()
    {
        PhotoSettings();
        // Holding this mutex, the test expects the run to end at once with exit code 0 and without
        // writing error.log.
        using var running = new Mutex(true, @"Local\DeskCal-2.0-" + Environment.UserName, out _);
        Assert.Equal(0, Run("--force"));
        Assert.False(File.Exists(Path.Combine(Settings.DataFolder, "error.log")));
        running.ReleaseMutex();
    }
}
