/*
 * Holds the wallpaper and calendar options and stores them as indented JSON in the per-user data
 * folder. When no JSON file exists, it reads an XML app config next to the executable instead.
 * Save validates first, then replaces the file through a temporary copy. Loading from JSON folds
 * PrivateOnly into PrivatePercent, so PicsumPercent always makes up the rest of 100.
 */
using System.IO;
using System.Text.Json;
using System.Xml.Linq;

namespace DeskCal;

public sealed class Settings
{
    public bool UseNasa { get; set; } = true;
    public bool PrivateOnly { get; set; }
    public string NasaKey { get; set; } = "DEMO_KEY";
    public string PrivateFolder { get; set; } = "";
    public bool IncludeSubfolders { get; set; }
    public int NasaPercent { get; set; }
    public int PicsumPercent { get; set; } = 100;
    public int PrivatePercent { get; set; }
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public int CalendarWidth { get; set; } = 335;
    public int CalendarHeight { get; set; } = 320;
    public int RightMargin { get; set; } = 10;
    public int BottomMargin { get; set; } = 10;
    public int Opacity { get; set; } = 128;
    public string Culture { get; set; } = "en-US";

    public static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeskCal");
    public static string FilePath => Path.Combine(DataFolder, "settings.json");

    public void Validate()
    {
        if (Width is < 320 or > 7680 || Height is < 240 or > 4320) throw new ArgumentException("Invalid display size.");
        if (CalendarWidth < 100 || CalendarHeight < 100 || RightMargin < 0 || BottomMargin < 0 || CalendarWidth + RightMargin > Width || CalendarHeight + BottomMargin > Height)
            throw new ArgumentException("The calendar and margins must fit within the wallpaper.");
        if (Opacity is < 0 or > 255) throw new ArgumentException("Background opacity must be between 0 and 255.");
        // Called only for its exception: an unknown culture name throws CultureNotFoundException,
        // which is an ArgumentException.
        System.Globalization.CultureInfo.GetCultureInfo(Culture);
        // Example: Picsum 70 with Private 30 passes, but 70 with 20 fails because the total is 90.
        if (!PrivateOnly && (new[] { PicsumPercent, PrivatePercent }.Any(p => p is < 0 or > 100) || PicsumPercent + PrivatePercent != 100))
            throw new ArgumentException("Percentages must be between 0 and 100 and total 100.");
        if ((PrivateOnly || PrivatePercent > 0) && !Directory.Exists(PrivateFolder))
            throw new ArgumentException("Choose an existing private photo folder.");
    }

    public void Save()
    {
        // Validating first means invalid settings never reach the disk.
        Validate();
        Directory.CreateDirectory(DataFolder);
        // Writing to .tmp and then moving it with overwrite leaves the old settings.json untouched
        // if the write fails partway.
        File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(FilePath + ".tmp", FilePath, true);
    }

    public static Settings Load()
    {
        if (File.Exists(FilePath))
        {
            var saved = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? throw new InvalidDataException("Empty settings file.");
            // Example: a saved PrivateOnly true becomes UseNasa false, PrivatePercent 100,
            // PicsumPercent 0 and PrivateOnly false, so Select then always returns Private. A
            // stored 130 is clamped to 100.
            saved.UseNasa &= !saved.PrivateOnly;
            saved.PrivatePercent = saved.PrivateOnly ? 100 : Math.Clamp(saved.PrivatePercent, 0, 100);
            saved.PrivateOnly = false;
            saved.PicsumPercent = 100 - saved.PrivatePercent;
            saved.NasaPercent = 0;
            return saved;
        }
        var s = new Settings();
        var clickOnceSetting = Path.Combine(AppContext.BaseDirectory, "DeskCal.dll.config");
        if (!File.Exists(clickOnceSetting)) return s;
        // Every add element with a key attribute is collected; a missing value becomes an empty
        // string, and a repeated key makes ToDictionary throw.
        var values = XDocument.Load(clickOnceSetting).Descendants("add").Where(e => e.Attribute("key") is not null)
            .ToDictionary(e => (string)e.Attribute("key")!, e => (string?)e.Attribute("value") ?? "");
        int Number(string key, int fallback) => values.TryGetValue(key, out var value) && int.TryParse(value, out var result) ? result : fallback;
        s.NasaKey = values.GetValueOrDefault("NASA-API_KEY", "DEMO_KEY");
        if (string.IsNullOrWhiteSpace(s.NasaKey)) s.NasaKey = "DEMO_KEY";
        s.Width = Number("BgX", s.Width); s.Height = Number("BgY", s.Height);
        // The calendar size is ReSizeX minus CalX, with a minimum of 100. Example: ReSizeX 400 and
        // CalX 50 give width 350 and right margin 50.
        s.CalendarWidth = Math.Max(100, Number("ReSizeX", s.CalendarWidth) - Number("CalX", 0));
        s.CalendarHeight = Math.Max(100, Number("ReSizeY", s.CalendarHeight) - Number("CalY", 0));
        s.RightMargin = Number("CalX", 0); s.BottomMargin = Number("CalY", 0);
        s.Opacity = Number("Transparency", s.Opacity);
        // This path defaults to nb-NO rather than the property's en-US, and none of these values
        // are validated here.
        s.Culture = values.GetValueOrDefault("CultureInfo", "nb-NO");
        return s;
    }
}
