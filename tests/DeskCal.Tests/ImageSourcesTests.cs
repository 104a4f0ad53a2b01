/*
 * Checks how ImageSources chooses and fetches a picture: the newest APOD entry, the fallback to
 * Picsum with a warning when that entry is refused, Picsum at the wallpaper size, readable photos
 * from a private folder, the percentage draws, and the user message for each kind of failure.
 * Network tests run against the fake Server, which knows only the URLs listed in Sources.
 */
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Xunit;

namespace DeskCal.Tests;

public class ImageSourcesTests
{
    /// <summary>
    /// Only the 2026-12-10 entry's image is served and old.png gets a 404, so the NASA test passes
    /// only when the newer date is chosen. Picsum answers only at 800/600, which is why the
    /// fallback tests set that wallpaper size.
    /// </summary>
    static ImageSources Sources(string media, string hdurl, byte[] nasaPicture) => new(new HttpClient(new Server(url => url switch
    {
        ImageSources.NasaApiUrl => System.Text.Encoding.UTF8.GetBytes($$"""
            [{"date":"2026-12-01","media_type":"image","hdurl":"https://apod.nasa.gov/old.png"},
             {"date":"2026-12-10","media_type":"{{media}}","hdurl":"{{hdurl}}"}]
            """),
        "https://apod.nasa.gov/new.png" => nasaPicture,
        "https://picsum.photos/800/600" => Given.Picture(800, 600, ImageFormat.Jpeg),
        _ => null
    })));

    [Fact]
    public async Task NasaGivesTheNewestApodPicture()
    {
        Given.Folder();
        var (image, source, warning) = await Sources("image", "https://apod.nasa.gov/new.png", Given.Picture(640, 480, ImageFormat.Png)).Get(new Settings());
        Assert.Equal(("NASA", "", 640), (source, warning, image.Width));
        Assert.True(File.Exists(Path.Combine(Settings.DataFolder, "nasa-original.png")));
        Assert.Contains("NASA image: 640 × 480 px; host: apod.nasa.gov", Given.Log);
    }

    /// <summary>
    /// Each case refuses the NASA entry in a different way: a video, a plain http URL, and a
    /// picture only 100 × 75 px.
    /// </summary>
    [Theory]
    [InlineData("video", "https://apod.nasa.gov/new.png", 640, "The latest NASA APOD is a video.")]
    [InlineData("image", "http://apod.nasa.gov/new.png", 640, "no supported direct image URL")]
    [InlineData("image", "https://apod.nasa.gov/new.png", 100, "a very small image (100 × 75 px)")]
    public async Task RefusedNasaEntryFallsBackToPicsum(string media, string hdurl, int width, string warning)
    {
        Given.Folder();
        var (image, source, warnings) = await Sources(media, hdurl, Given.Picture(width, width * 3 / 4, ImageFormat.Png)).Get(new Settings { Width = 800, Height = 600 });
        Assert.Equal(("Picsum", 800, 600), (source, image.Width, image.Height));
        Assert.StartsWith("NASA: ", warnings);
        Assert.Contains(warning, warnings);
    }

    [Fact]
    public void ApodEntryAndImageUrlFollowTheApodFormat()
    {
        static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;
        // A US-style date is refused, unlike the ISO dates in the fake server's list.
        Assert.Throws<IOException>(() => ImageSources.ApodEntry(Json("""[{"date":"12/10/2026"}]""")));
        // The HTML entity &amp; in the URL is decoded back to &, and a URL with no image file name
        // gives null.
        Assert.Equal("https://apod.nasa.gov/a.jpg?x=1&y=2", ImageSources.ImageUrl(Json("""{"media_type":"image","url":"https://apod.nasa.gov/a.jpg?x=1&amp;y=2"}""")));
        Assert.Null(ImageSources.ImageUrl(Json("""{"media_type":"image","url":"https://apod.nasa.gov/page"}""")));
        Assert.Throws<IOException>(() => ImageSources.ValidateNasaImage(1024, 768, isIcon: true));
    }

    [Fact]
    public async Task PicsumGivesAPictureOfTheWallpaperSize()
    {
        Given.Folder();
        // With NASA turned off, the test expects Picsum, so the empty NASA picture is never
        // needed.
        var (image, source, _) = await Sources("image", "", []).Get(new Settings { UseNasa = false, Width = 800, Height = 600 });
        Assert.Equal(("Picsum", 800, 600), (source, image.Width, image.Height));
    }

    [Fact]
    public async Task PrivateFolderGivesAReadablePhoto()
    {
        var photos = Path.Combine(Given.Folder(), "photos");
        // The unreadable broken.jpg must be skipped. The only real picture sits in a subfolder, so
        // it is found only when IncludeSubfolders is on.
        File.WriteAllText(Path.Combine(photos, "broken.jpg"), "not a picture");
        Directory.CreateDirectory(Path.Combine(photos, "2026"));
        File.WriteAllBytes(Path.Combine(photos, "2026", "summer.gif"), Given.Picture(400, 300, ImageFormat.Gif));
        var s = new Settings { PrivateOnly = true, PrivateFolder = photos, IncludeSubfolders = true };

        var (image, source, _) = await new ImageSources(new HttpClient()).Get(s);
        Assert.Equal(("Private", 400), (source, image.Width));
        s.IncludeSubfolders = false;
        var error = await Assert.ThrowsAsync<IOException>(() => new ImageSources(new HttpClient()).Get(s));
        Assert.Contains("Private: No readable JPG, PNG, BMP or GIF files in the photo folder.", error.Message);
    }

    [Fact]
    public void SelectDrawsTheFirstSourceAndSelectReserveTheFallbacks()
    {
        var s = new Settings { UseNasa = false, PrivatePercent = 30, PicsumPercent = 70 };
        // Draws 0–99 are counted against running totals: Private covers 0–29 and Picsum 30–99, so
        // 29 and 30 sit on either side of the boundary and 100 is outside the range.
        Assert.Equal(new[] { "Private", "Picsum" }, new[] { 29, 30 }.Select(draw => ImageSources.Select(s, draw)));
        Assert.Equal("Private", ImageSources.Select(new Settings { PrivateOnly = true }, 99));
        Assert.Throws<ArgumentOutOfRangeException>(() => ImageSources.Select(s, 100));
        var weights = new Dictionary<string, int> { ["NASA"] = 1, ["Picsum"] = 0, ["Private"] = 3 };
        // The reserve weights total 4. Draw 0 falls on NASA's one slot and draws 1 to 3 on
        // Private's three. Picsum's zero weight owns no draw, and 4 is past the end.
        Assert.Equal(new[] { "NASA", "Private", "Private" }, new[] { 0, 1, 3 }.Select(draw => ImageSources.SelectReserve(weights, draw)));
        Assert.Throws<ArgumentOutOfRangeException>(() => ImageSources.SelectReserve(weights, 4));
    }

    [Fact]
    public void FailureMessageTellsTheUserWhatWentWrong()
    {
        static void Says(string message, Exception error) => Assert.Equal("NASA: " + message, ImageSources.FailureMessage("NASA", error));
        // On .NET Framework the status code survives only in the exception message, which the
        // StatusCode extension in Net48 reads back.
        static Exception Status(int code) => Record.Exception(() => new HttpResponseMessage((HttpStatusCode)code).EnsureSuccessStatusCode());
        // 403 shares its message with 401, while 404 has no special text and only its code is
        // reported.
        Says("Access denied (HTTP 401/403). The server does not allow this request.", Status(403));
        Says("Too many requests (HTTP 429). Wait and try again.", Status(429));
        Says("The server returned HTTP 404.", Status(404));
        // An HttpRequestException with no code in its message is reported as a connection failure.
        Says("Could not connect to the server. Check your internet connection.", new HttpRequestException("An error occurred while sending the request."));
        Says("The request timed out. Try again later.", new TaskCanceledException());
        // JsonDocument.Parse of "{" throws a JsonException, the same kind of error a broken API
        // reply causes.
        Says("The server returned an invalid API response.", Record.Exception(() => JsonDocument.Parse("{")));
        Says("The file could not be read as an image.", new ArgumentException());
        Says("Access to the photo folder or file is denied.", new UnauthorizedAccessException());
    }
}
