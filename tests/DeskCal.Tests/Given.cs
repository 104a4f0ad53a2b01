/*
 * Shared test setup: a fresh temporary data folder for each test, small solid red pictures in any
 * format, and a fake HTTP handler that answers from a lookup function. Parallel runs are off
 * because the tests share the process-wide environment variable and exit code.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeskCal.Tests;

static class Given
{
    public static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "deskcal-tests", Guid.NewGuid().ToString());
        Directory.CreateDirectory(Path.Combine(folder, "photos"));
        // Tests call this first, then read and write under Settings.DataFolder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        return folder;
    }

    public static byte[] Picture(int width, int height, ImageFormat format)
    {
        using var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.Red);
        using var stream = new MemoryStream();
        bitmap.Save(stream, format);
        return stream.ToArray();
    }

    public static string Log => File.ReadAllText(Path.Combine(Settings.DataFolder, "error.log"));
    public static string Status => File.ReadAllText(Path.Combine(Settings.DataFolder, "last-status.txt"));
}

sealed class Server(Func<string, byte[]?> answer) : HttpMessageHandler
{
    /// <summary>
    /// A null answer becomes a 404, so any URL the lookup does not know fails as not found.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
        Task.FromResult(answer(request.RequestUri!.AbsoluteUri) is { } body
            ? new HttpResponseMessage { Content = new ByteArrayContent(body) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
}
