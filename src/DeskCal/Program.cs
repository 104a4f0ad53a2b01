/*
 * Runs one instance per user, which loads the settings, updates the wallpaper once, and logs the
 * outcome or the error.
 */
using System.IO;
using System.Threading;
namespace DeskCal;

internal static class Program
{
    /// <summary>
    /// Creates the data folder, then appends a round-trip timestamped line to error.log; success
    /// statuses are logged here too.
    /// </summary>
    public static void Log(string message)
    {
        Directory.CreateDirectory(Settings.DataFolder);
        File.AppendAllText(Path.Combine(Settings.DataFolder, "error.log"), DateTime.Now.ToString("O") + " " + message + Environment.NewLine);
    }

    [STAThread]
    static void Main(string[] args)
    {
        // If another instance for the same user holds the mutex, this run exits without logging
        // anything.
        using var mutex = new Mutex(true, "Local\\DeskCal-2.0-" + Environment.UserName, out var created);
        if (!created) return;
        ApplicationConfiguration.Initialize();
        try { Log(Wallpaper.Update(Settings.Load(), args.Contains("--force")).GetAwaiter().GetResult()); }
        catch (Exception ex)
        {
            Log(ex.GetType().Name + ": " + ex.Message);
            Environment.ExitCode = 1;
            // The status file write is best-effort, and its IO and access errors are ignored.
            try { File.WriteAllText(Path.Combine(Settings.DataFolder, "last-status.txt"), "Error: " + ex.Message); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
