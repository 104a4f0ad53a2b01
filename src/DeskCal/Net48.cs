using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DeskCal;

// What .NET Framework 4.8 lacks of the newer .NET that these sources are written for.
readonly record struct DateOnly(DateTime Date)
{
    public static DateOnly MinValue => new(DateTime.MinValue);
    public static bool TryParseExact(string? s, string format, IFormatProvider provider, DateTimeStyles style, out DateOnly result)
    {
        var parsed = DateTime.TryParseExact(s, format, provider, style, out var date);
        result = new(date.Date);
        return parsed;
    }
    public static bool operator >(DateOnly a, DateOnly b) => a.Date > b.Date;
    public static bool operator <(DateOnly a, DateOnly b) => a.Date < b.Date;
}

enum HighDpiMode { SystemAware }

static class Net48
{
    extension(HttpRequestException error)
    {
        // EnsureSuccessStatusCode puts the code only into its message: "... success: 404 (Not Found)."
        public HttpStatusCode? StatusCode => Regex.Match(error.Message, @"\b(\d{3}) \(") is { Success: true } m ? (HttpStatusCode)int.Parse(m.Groups[1].Value) : null;
    }

    extension(Application)
    {
        // .NET Framework takes the DPI mode from app.config.
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}
