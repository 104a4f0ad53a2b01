/*
 * Picks a wallpaper source, fetches a bitmap from it, and tries the other sources in a weighted
 * random order when one fails. Get draws the first source with Select and orders the rest with
 * SelectReserve. For each source it either reads a shuffled local folder, downloads a sized Picsum
 * image, or reads a NASA APOD JSON reply through ApodEntry and ImageUrl. Decode turns bytes into a
 * standalone, orientation-corrected Bitmap. Expected failures become messages through
 * FailureMessage; they are returned with the image as warnings, or put into the final exception.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace DeskCal;

/// <summary>
/// The injected client serves every download and the NASA request; nothing in the class disposes
/// it.
/// </summary>
public sealed class ImageSources(HttpClient client)
{
    public const string NasaApiUrl = "https://science.nasa.gov/wp-json/wp/v2/apod-basic";

    /// <summary>
    /// An object root is treated as the entry itself. For an array, each element is checked for a
    /// "date" string in yyyy-MM-dd form, and elements without one are skipped. The latest date
    /// wins, and on a tie the earlier element stays, because only a strictly later date replaces
    /// it.
    /// </summary>
    public static JsonElement ApodEntry(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Object) return root;
        if (root.ValueKind != JsonValueKind.Array) throw new IOException("The NASA response is not an APOD list.");
        JsonElement? newest = null;
        DateOnly newestDate = DateOnly.MinValue;
        foreach (var entry in root.EnumerateArray())
        {
            if (entry.ValueKind == JsonValueKind.Object &&
                entry.TryGetProperty("date", out var date) &&
                date.ValueKind == JsonValueKind.String &&
                DateOnly.TryParseExact(date.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) &&
                (newest is null || parsed > newestDate))
            { newest = entry; newestDate = parsed; }
        }
        return newest ?? throw new IOException("The NASA list has no entry with a valid date.");
    }

    /// <summary>
    /// The draw must be 0–99, and the uint cast also rejects negatives. PrivateOnly is checked
    /// before UseNasa, and UseNasa returns NASA for every draw. Otherwise, with PrivatePercent 30,
    /// draws 0–29 give Private and draws 30–99 give Picsum.
    /// </summary>
    public static string Select(Settings s, int draw)
    {
        if ((uint)draw >= 100) throw new ArgumentOutOfRangeException(nameof(draw));
        if (s.PrivateOnly) return "Private";
        if (s.UseNasa) return "NASA";
        return draw >= s.PrivatePercent ? "Picsum" : "Private";
    }

    /// <summary>
    /// The code walks the weights in enumeration order and subtracts each one until the draw lands
    /// inside a weight, so zero weights never match. Example: {NASA 1, Picsum 70, Private 30} with
    /// draw 50 gives 50 ≥ 1, leaving 49, then 49 &lt; 70, so Picsum is chosen. When the weights
    /// total 0, every draw fails the range check.
    /// </summary>
    public static string SelectReserve(IReadOnlyDictionary<string, int> weights, int draw)
    {
        if ((uint)draw >= weights.Values.Sum()) throw new ArgumentOutOfRangeException(nameof(draw));
        foreach (var (source, value) in weights)
        {
            if (draw < value) return source;
            draw -= value;
        }
        throw new InvalidOperationException("No fallback source is selected.");
    }

    /// <summary>
    /// Returns null unless media_type is the string "image". It tries hdurl before url,
    /// HTML-decodes each value, and requires an absolute https URI. An hdurl is accepted with any
    /// extension, but a url must have a listed extension on its path, compared in lowercase, so a
    /// query string does not affect the check.
    /// </summary>
    public static string? ImageUrl(JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Object || !data.TryGetProperty("media_type", out var media) ||
            media.ValueKind != JsonValueKind.String || media.GetString() != "image") return null;
        string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".gif", ".bmp"];
        foreach (var field in new[] { "hdurl", "url" })
        {
            if (data.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.String &&
                Uri.TryCreate(WebUtility.HtmlDecode(value.GetString()!), UriKind.Absolute, out var uri) &&
                uri.Scheme == Uri.UriSchemeHttps)
            {
                if (field == "url" && !ImageExtensions.Contains(Path.GetExtension(uri.AbsolutePath).ToLowerInvariant())) continue;
                return uri.AbsoluteUri;
            }
        }
        return null;
    }

    /// <summary>
    /// Throws IOException so that the catch in Get moves on to the next source. Example: a 300 ×
    /// 500 image fails because its width is below 320.
    /// </summary>
    public static void ValidateNasaImage(int width, int height, bool isIcon)
    {
        if (isIcon) throw new IOException("NASA returned an icon file instead of a wallpaper image.");
        if (width < 320 || height < 240)
            throw new IOException($"NASA returned a very small image ({width} × {height} px). A fallback image will be used.");
    }

    static Bitmap Decode(byte[] bytes, bool nasa = false)
    {
        using var stream = new MemoryStream(bytes);
        using var image = Image.FromStream(stream);
        // Validation runs on the decoded image before the copy is made.
        if (nasa) ValidateNasaImage(image.Width, image.Height, image.RawFormat.Guid == ImageFormat.Icon.Guid);
        // GDI+ must not keep the originating MemoryStream alive.
        var result = new Bitmap(image);
        // The first two bytes of property 0x0112 give a number. Values 2–8 select the flip or
        // rotation below; for example, 6 rotates 90° clockwise, and any other value leaves the
        // bitmap as is. Only the copy is rotated, so the validated size is the size before
        // rotation.
        if (image.PropertyIdList.Contains(0x0112))
        {
            var orientation = image.GetPropertyItem(0x0112)?.Value;
            if (orientation?.Length >= 2)
                result.RotateFlip(BitConverter.ToUInt16(orientation, 0) switch
                {
                    2 => RotateFlipType.RotateNoneFlipX, 3 => RotateFlipType.Rotate180FlipNone,
                    4 => RotateFlipType.Rotate180FlipX, 5 => RotateFlipType.Rotate90FlipX,
                    6 => RotateFlipType.Rotate90FlipNone, 7 => RotateFlipType.Rotate270FlipX,
                    8 => RotateFlipType.Rotate270FlipNone, _ => RotateFlipType.RotateNoneFlipNone
                });
        }
        return result;
    }

    /// <summary>
    /// Used only for Picsum; no size check applies to these images.
    /// </summary>
    async Task<Bitmap> Download(string url) => Decode(await client.GetByteArrayAsync(url));

    /// <summary>
    /// Finds files with the listed extensions in any letter case, recursing only when
    /// IncludeSubfolders is set, and skips reparse points and entries it cannot access. Files are
    /// tried in random order, and the first that decodes is returned. A missing folder throws
    /// DirectoryNotFoundException, which is an IOException.
    /// </summary>
    static Bitmap Private(Settings s)
    {
        string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".bmp", ".gif"];
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = s.IncludeSubfolders,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };
        var files = Directory.EnumerateFiles(s.PrivateFolder, "*", options)
            .Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToArray();
        Random.Shared.Shuffle(files);
        foreach (var file in files)
        {
            try { return Decode(File.ReadAllBytes(file)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OutOfMemoryException) { }
        }
        throw new IOException("No readable JPG, PNG, BMP or GIF files in the photo folder.");
    }

    /// <summary>
    /// The order of the arms matters: 401/403 and 429 must come before the general status arm. An
    /// HttpRequestException without a status code falls to the connection message. Example: Picsum
    /// returning 404 gives "Picsum: The server returned HTTP 404."
    /// </summary>
    public static string FailureMessage(string source, Exception error)
    {
        string message = error switch
        {
            HttpRequestException h when h.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                "Access denied (HTTP 401/403). The server does not allow this request.",
            HttpRequestException h when h.StatusCode is (HttpStatusCode)429 =>
                "Too many requests (HTTP 429). Wait and try again.",
            HttpRequestException h when h.StatusCode is { } status => $"The server returned HTTP {(int)status}.",
            HttpRequestException => "Could not connect to the server. Check your internet connection.",
            TaskCanceledException => "The request timed out. Try again later.",
            JsonException => "The server returned an invalid API response.",
            ArgumentException or OutOfMemoryException => "The file could not be read as an image.",
            UnauthorizedAccessException => "Access to the photo folder or file is denied.",
            _ => error.Message
        };
        return $"{source}: {message}";
    }

    public async Task<(Bitmap Image, string Source, string Warning)> Get(Settings s, int? draw = null)
    {
        var warnings = new List<string>();
        // A supplied draw fixes the first choice; otherwise the draw is random in 0–99.
        var first = Select(s, draw ?? Random.Shared.Next(100));
        var fallbacks = new List<string>();
        if (!s.PrivateOnly)
        {
            // NASA weighs only 1 against the percentages, so it rarely comes early among the
            // fallbacks. The first source is removed so it is not tried twice. Each drawn source
            // is also removed, which gives a random order without repeats, and zero-weight sources
            // never join the list. With PrivateOnly set, there are no fallbacks.
            var weights = new Dictionary<string, int> { ["NASA"] = s.UseNasa ? 1 : 0, ["Picsum"] = s.PicsumPercent, ["Private"] = s.PrivatePercent };
            weights.Remove(first);
            while (weights.Values.Sum() > 0)
            {
                var source = SelectReserve(weights, Random.Shared.Next(weights.Values.Sum()));
                fallbacks.Add(source);
                weights.Remove(source);
            }
        }
        foreach (var source in new[] { first }.Concat(fallbacks))
        {
            try
            {
                // Any name other than Private or Picsum falls through to the NASA path below.
                if (source == "Private") return (Private(s), source, string.Join(Environment.NewLine, warnings));
                if (source == "Picsum") return (await Download($"https://picsum.photos/{s.Width}/{s.Height}"), source, string.Join(Environment.NewLine, warnings));
                using var request = new HttpRequestMessage(HttpMethod.Get, NasaApiUrl);
                request.Headers.Accept.ParseAdd("application/json");
                using var response = await client.SendAsync(request);
                response.EnsureSuccessStatusCode();
                using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                var data = ApodEntry(json.RootElement);
                // A video entry gets its own message instead of the generic no-URL one.
                if (data.TryGetProperty("media_type", out var media) && media.ValueKind == JsonValueKind.String && media.GetString() == "video")
                    throw new IOException("The latest NASA APOD is a video. A fallback image will be used.");
                var url = ImageUrl(data) ?? throw new IOException("The NASA response has no supported direct image URL.");
                var image = Decode(await client.GetByteArrayAsync(url), true);
                // Saving the PNG copy is best-effort: if it fails, a warning is added and the
                // image is still returned.
                try { Directory.CreateDirectory(Settings.DataFolder); image.Save(Path.Combine(Settings.DataFolder, "nasa-original.png"), ImageFormat.Png); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.ExternalException)
                { warnings.Add("The original NASA image could not be saved for troubleshooting."); }
                Program.Log($"NASA image: {image.Width} × {image.Height} px; host: {new Uri(url).Host}");
                return (image, source, string.Join(Environment.NewLine, warnings));
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or TaskCanceledException or ArgumentException or OutOfMemoryException or UnauthorizedAccessException)
            {
                var message = FailureMessage(source, ex); warnings.Add(message); Program.Log(message);
            }
        }
        // Reached only when every source has failed; the message lists every per-source warning,
        // one per line.
        throw new IOException("No image source is available. Your existing wallpaper is preserved." + Environment.NewLine + string.Join(Environment.NewLine, warnings));
    }
}
