using System.IO;

namespace DynamicIsland.Services;

/// <summary>
/// Notices a launch that died before it could say it worked.
///
/// A marker file, written before anything runs and removed once the app has
/// decided it started. A marker that's still there next time means the last launch
/// never got that far, so the app can offer a safer start.
/// </summary>
public static class StartupGuard
{
    /// <summary>
    /// This sits under LocalApplicationData, not the roaming folder that settings.json uses.
    /// </summary>
    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DynamicIsland", "startup.pending");

    /// <summary>True when the launch after a crashed one: time to offer a safer start.
    /// Read once, before <see cref="Begin"/> writes the new marker over the evidence.</summary>
    public static bool PreviousFailed { get; private set; }

    /// <summary>
    /// Done only works after Begin in the same process, so it never deletes a marker this run
    /// didn't write.
    /// </summary>
    static bool _on;

    /// <summary>Call first thing. If a marker is already waiting, the last launch never
    /// reached <see cref="Done"/>; either way a fresh one goes down from here.</summary>
    public static void Begin()
    {
        _on = true;
        try
        {
            // This is read before the write below, which would otherwise always make it true.
            PreviousFailed = File.Exists(FilePath);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Only the file's existence matters. The timestamp inside it is never read here.
            File.WriteAllText(FilePath, DateTime.UtcNow.ToString("o"));
        }
        catch (Exception ex) { Log.Write("startup guard: " + ex.Message); }
    }

    /// <summary>Call once the app has started cleanly: removes the marker.</summary>
    public static void Done()
    {
        if (!_on) return;
        try { File.Delete(FilePath); }
        catch (Exception ex) { Log.Write("startup guard: " + ex.Message); }
    }
}
