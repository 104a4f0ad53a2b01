/*
 * Checks the Settings round trip: how Load repairs saved percentages, how a first run without a
 * settings file takes its values from a legacy appSettings config beside the assembly, and how
 * Save refuses invalid values without writing anything.
 */
using System.IO;
using Xunit;

namespace DeskCal.Tests;

public class SettingsTests
{
    [Fact]
    public void LoadNormalisesTheSavedPercentages()
    {
        Given.Folder();
        Directory.CreateDirectory(Settings.DataFolder);
        // PrivateOnly is folded into the percentages: Load turns it into Private 100 with Picsum
        // and NASA at 0, and clears the flag.
        File.WriteAllText(Settings.FilePath, """{ "PrivateOnly": true, "PrivatePercent": 30, "PicsumPercent": 70, "NasaPercent": 5 }""");
        var s = Settings.Load();
        Assert.Equal(("Private", false, 100, 0, 0), (ImageSources.Select(s, 0), s.PrivateOnly, s.PrivatePercent, s.PicsumPercent, s.NasaPercent));
        // A negative share comes back as 0, and Picsum takes the rest up to 100.
        File.WriteAllText(Settings.FilePath, """{ "PrivatePercent": -20 }""");
        s = Settings.Load();
        Assert.Equal((0, 100), (s.PrivatePercent, s.PicsumPercent));
    }

    [Fact]
    public void FirstRunTakesTheClickOnceSettings()
    {
        Given.Folder();
        var config = Path.Combine(AppContext.BaseDirectory, "DeskCal.dll.config");
        // A blank NASA key is expected to become DEMO_KEY. While this file exists the culture
        // comes back as nb-NO; without it Load gives en-US.
        File.WriteAllText(config, """
            <configuration><appSettings>
              <add key="NASA-API_KEY" value=" " /><add key="BgX" value="1280" /><add key="BgY" value="1024" />
              <add key="ReSizeX" value="300" /><add key="CalX" value="20" /><add key="ReSizeY" value="150" /><add key="CalY" value="80" />
              <add key="Transparency" value="90" />
            </appSettings></configuration>
            """);
        // Deleting the config in finally keeps it from reaching the next Load and other tests.
        try
        {
            var s = Settings.Load();
            Assert.Equal(("DEMO_KEY", 1280, 1024, 280, 100, 20, 80, 90, "nb-NO"),
                (s.NasaKey, s.Width, s.Height, s.CalendarWidth, s.CalendarHeight, s.RightMargin, s.BottomMargin, s.Opacity, s.Culture));
        }
        finally { File.Delete(config); }
        Assert.Equal("en-US", Settings.Load().Culture);
    }

    [Fact]
    public void SaveRefusesBadValuesAndWritesGoodOnes()
    {
        Given.Folder();
        static string Refused(Settings s) => Assert.Throws<ArgumentException>(s.Save).Message;
        Assert.Equal("Invalid display size.", Refused(new Settings { Width = 100 }));
        Assert.Equal("The calendar and margins must fit within the wallpaper.", Refused(new Settings { CalendarWidth = 1915 }));
        Assert.Equal("Background opacity must be between 0 and 255.", Refused(new Settings { Opacity = 256 }));
        Assert.Equal("Percentages must be between 0 and 100 and total 100.", Refused(new Settings { PicsumPercent = 50 }));
        // None of the refused saves left a settings file behind.
        Assert.False(File.Exists(Settings.FilePath));

        new Settings { Width = 1280, Culture = "nb-NO" }.Save();
        Assert.Equal((1280, "nb-NO"), (Settings.Load().Width, Settings.Load().Culture));
    }
}
