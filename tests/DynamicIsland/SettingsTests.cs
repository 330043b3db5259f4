using System.Text.Json.Nodes;
using DynamicIsland.Services;

namespace Tests.DynamicIsland;

/// <summary>Settings through its file in a folder of the test's own; StartupGuard's marker.</summary>
[Collection("Shared state")]
public sealed class SettingsTests : IDisposable
{
    private readonly string _before = Settings.FilePath;

    public SettingsTests() =>
        Settings.FilePath = Path.Combine(Directory.CreateTempSubdirectory("settings-").FullName, "settings.json");

    public void Dispose() => Settings.FilePath = _before;

    private static JsonObject FileJson() => JsonNode.Parse(File.ReadAllText(Settings.FilePath))!.AsObject();

    [Fact]
    public void SaveAndLoadKeepTheValues()
    {
        var settings = Settings.Load();
        Assert.True(Settings.FirstRun);
        Assert.False(settings.Onboarded);
        settings.City = "Tromsø";
        settings.Roundness = 40;
        settings.DockApps.Add("notepad.exe");
        settings.Save();

        var loaded = Settings.Load();
        Assert.False(Settings.FirstRun);
        Assert.Equal(("Tromsø", 40, "notepad.exe"), (loaded.City, loaded.Roundness, Assert.Single(loaded.DockApps)));
        // A file already there means the user has been greeted.
        Assert.True(loaded.Onboarded);
    }

    [Fact]
    public void OlderFileGetsTheReset()
    {
        File.WriteAllText(Settings.FilePath, """{ "Version": 2, "GlassOpacity": 0.4, "LiquidWaves": true, "City": "Oslo" }""");
        var old = Settings.Load();
        Assert.Equal((1.0, false, 3, "Oslo"), (old.GlassOpacity, old.LiquidWaves, old.Version, old.City));

        File.WriteAllText(Settings.FilePath, """{ "Version": 3, "GlassOpacity": 0.4, "LiquidWaves": true }""");
        var current = Settings.Load();
        Assert.Equal((0.4, true), (current.GlassOpacity, current.LiquidWaves));
    }

    [Fact]
    public void UnreadableFileGivesDefaults()
    {
        File.WriteAllText(Settings.FilePath, "{ not json");
        var settings = Settings.Load();
        Assert.False(Settings.FirstRun);
        Assert.Equal((null, 100, "dark"), (settings.City, settings.Roundness, settings.Scene));
    }

    [Fact]
    public void SafeModeSavesTheFilesOwnValuesForWhatItSwitchedOff()
    {
        File.WriteAllText(Settings.FilePath,
            """{ "Version": 3, "ShowLevels": true, "Font": "Georgia", "Roundness": 40, "IdleOpacity": 60, "City": "Oslo" }""");
        var settings = Settings.Load();
        settings.EnterSafeMode();
        Assert.Equal((false, "", 100, 100), (settings.ShowLevels, settings.Font, settings.Roundness, settings.IdleOpacity));
        Assert.Equal(Updater.Current.ToString(3), settings.SeenVersion);

        // Touched this run: the new value is what the user wants now.
        settings.Roundness = 70;
        settings.City = "Bergen";
        settings.Save();

        var file = FileJson();
        Assert.Equal(true, (bool?)file["ShowLevels"]);
        Assert.Equal("Georgia", (string?)file["Font"]);
        Assert.Equal(60, (int?)file["IdleOpacity"]);
        Assert.Null(file["SeenVersion"]);
        Assert.Equal(70, (int?)file["Roundness"]);
        Assert.Equal("Bergen", (string?)file["City"]);
    }

    [Fact]
    public void LaunchThatNeverReachedDoneIsSeenNextTime()
    {
        StartupGuard.Begin();
        StartupGuard.Done();
        StartupGuard.Begin();
        Assert.False(StartupGuard.PreviousFailed);
        // This launch never says Done.
        StartupGuard.Begin();
        Assert.True(StartupGuard.PreviousFailed);
        StartupGuard.Done();
    }
}
