/*
 * Makes the day's desktop wallpaper. Update checks the settings and skips the work if the saved
 * bitmap was already written today. Otherwise it gets a picture through ImageSources, has Draw
 * cover the screen with it and paint a month calendar in the bottom-right corner, then saves the
 * result as a BMP and asks Windows to show it. last-status.txt is written only after Windows
 * accepts the wallpaper, so any earlier failure leaves the old wallpaper and the old status in
 * place.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace DeskCal;

public static class Wallpaper
{
    const int SPI_SETDESKWALLPAPER = 0x14, SPIF_UPDATEINIFILE = 0x01, SPIF_SENDCHANGE = 0x02;
    /// <summary>
    /// One client is shared by every update and by each ImageSources created in Update.
    /// </summary>
    static readonly HttpClient Client = new();

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool SystemParametersInfoW(int action, int param, string path, int flags);

    public static string FilePath => Path.Combine(Settings.DataFolder, "wallpaper.bmp");

    public static async Task<string> Update(Settings s, bool force)
    {
        s.Validate();
        // The date the saved bitmap was last written counts as the day of the last update; force
        // skips this check.
        if (!force && File.Exists(FilePath) && File.GetLastWriteTime(FilePath).Date == DateTime.Today)
            return "The wallpaper was already updated today. Start DeskCal with --force to update it again.";
        var (picture, source, warning) = await new ImageSources(Client).Get(s);
        using (picture)
        using (var wallpaper = Draw(s, picture, DateTime.Today))
        {
            Directory.CreateDirectory(Settings.DataFolder);
            wallpaper.Save(FilePath, ImageFormat.Bmp);
        }
        // SetLastError lets Win32Exception pick up the Windows error code when the call fails.
        if (!SystemParametersInfoW(SPI_SETDESKWALLPAPER, 0, FilePath, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE)) throw new Win32Exception();
        var status = $"Wallpaper updated from {source}." + (warning == "" ? "" : Environment.NewLine + warning);
        File.WriteAllText(Path.Combine(Settings.DataFolder, "last-status.txt"), status);
        return status;
    }

    static Bitmap Draw(Settings s, Image picture, DateTime today)
    {
        var culture = CultureInfo.GetCultureInfo(s.Culture);
        var result = new Bitmap(s.Width, s.Height, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(result);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // The larger of the two ratios makes the picture cover the whole screen and crops the
        // overflow evenly: a 640 × 480 photo on 1920 × 1080 gets scale 3, becomes 1920 × 1440 and
        // starts 180 px above the top.
        var scale = Math.Max((float)s.Width / picture.Width, (float)s.Height / picture.Height);
        g.DrawImage(picture, (s.Width - picture.Width * scale) / 2, (s.Height - picture.Height * scale) / 2, picture.Width * scale, picture.Height * scale);

        var panel = new RectangleF(s.Width - s.RightMargin - s.CalendarWidth, s.Height - s.BottomMargin - s.CalendarHeight, s.CalendarWidth, s.CalendarHeight);
        using var background = new SolidBrush(Color.FromArgb(s.Opacity, Color.Black));
        g.FillRectangle(background, panel);
        // There are eight rows: the month title, the day names and up to six weeks.
        float column = panel.Width / 7, row = panel.Height / 8;
        using var font = new Font(FontFamily.GenericSansSerif, row * 0.45f, GraphicsUnit.Pixel);
        using var bold = new Font(font, FontStyle.Bold);
        using var centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        RectangleF Cell(int index, int line) => new(panel.X + index * column, panel.Y + line * row, column, row);

        g.DrawString(culture.TextInfo.ToTitleCase(today.ToString("MMMM yyyy", culture)), bold, Brushes.White, new RectangleF(panel.X, panel.Y, panel.Width, row), centre);
        var firstDay = (int)culture.DateTimeFormat.FirstDayOfWeek;
        for (var i = 0; i < 7; i++)
            g.DrawString(culture.DateTimeFormat.ShortestDayNames[(firstDay + i) % 7], bold, Brushes.White, Cell(i, 1), centre);
        // This is the number of blank cells before the 1st. With Monday first (1) and the 1st on a
        // Wednesday (3), offset is 2. Adding 7 keeps the value non-negative when the week starts
        // on a later weekday than the 1st.
        var offset = ((int)new DateTime(today.Year, today.Month, 1).DayOfWeek - firstDay + 7) % 7;
        for (var day = 1; day <= DateTime.DaysInMonth(today.Year, today.Month); day++)
        {
            // The highest index is offset 6 plus day 31, which gives 36 and lands in row 7, the
            // last of the eight.
            var cell = Cell((offset + day - 1) % 7, 2 + (offset + day - 1) / 7);
            // Today gets a white box inset by 2 px, with its number in black bold.
            if (day == today.Day) g.FillRectangle(Brushes.White, RectangleF.Inflate(cell, -2, -2));
            g.DrawString(day.ToString(culture), day == today.Day ? bold : font, day == today.Day ? Brushes.Black : Brushes.White, cell, centre);
        }
        return result;
    }
}
